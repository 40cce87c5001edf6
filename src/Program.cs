/*
 * Loads the settings and prints the main ones. It then builds the server, which indexes the files,
 * starts it and blocks in its accept loop. The settings must load first, because the WebServer
 * constructor reads them.
 */
using System;

namespace V5600
{
    class Program
    {
        static void Main(string[] args)
        {
            Interfaz_V5600.CargarConfiguración();
            Console.WriteLine(Interfaz_V5600.Ruta);
            Console.WriteLine(Interfaz_V5600.RutaResultado);
            Console.WriteLine(Interfaz_V5600.RutaRespaldo);
            Console.WriteLine(Interfaz_V5600.IpLocal);
            Console.WriteLine(Interfaz_V5600.PuertoLocal);
            Console.WriteLine(Interfaz_V5600.IpMaquina);
            Console.WriteLine(Interfaz_V5600.PuertoMáquina);

            WebServer server = new WebServer();
            server.Iniciar();
            server.Listen();

            Console.Read();
        }
    }
}
