/*
 * Holds the process-wide settings in static fields. The other classes read these fields directly,
 * so CargarConfiguración must run before any of them is built. It fills the fields from a fixed
 * text file of key=value lines.
 */
using System;
using System.IO;

namespace V5600
{
    class Interfaz_V5600
    {
        #region "variables"
        static public string Ruta;
        static public string RutaResultado;
        static public string RutaRespaldo;
        static public string IpMaquina;
        static public string IpLocal;
        static public int PuertoLocal;
        static public int PuertoMáquina;
        static public string Logs;

        static public int TiempoMáximo;
        static public int TamañoMáximo;
        #endregion

        /// <summary>
        /// Reads every line, splits it on '=', and assigns the value for each recognised key;
        /// unknown keys are skipped. Keys are matched case-sensitively, and spaces around '=' stay
        /// in key and value. Only parametro[1] is kept, so a value containing '=' is cut at its
        /// first '='. A known key with no '=' throws IndexOutOfRangeException, and a non-numeric
        /// port or limit makes int.Parse throw.
        /// </summary>
        static public void CargarConfiguración()
        {
            using StreamReader sr = new StreamReader(@"C:\ripit\conf_V5600.txt");
            // Defaults are set before reading so that the file may override them; settings with no
            // default stay null or 0 when absent. TiempoMáximo is compared with milliseconds by
            // WebServer, and TamañoMáximo sizes its buffers in bytes.
            Logs = @"C:\ripit\log_V5600.txt";
            TiempoMáximo = 6000;
            TamañoMáximo = 8000;
            
            string line = "";
            while ((line = sr.ReadLine()) != null)
            {
                String[] parametro = line.Split('=');
                switch (parametro[0])
                {
                    case "ruta": Ruta = parametro[1]; break;
                    case "rutaResultado": RutaResultado = parametro[1]; break;
                    case "ipLocal": IpLocal = parametro[1]; break;
                    case "ipMaquina": IpMaquina = parametro[1]; break;
                    case "puertoLocal": PuertoLocal = int.Parse(parametro[1]); break;
                    case "puertoMaquina": PuertoMáquina = int.Parse(parametro[1]); break;
                    case "logs": Logs = parametro[1]; break;
                    case "SIZE_MAX": TamañoMáximo = int.Parse(parametro[1]); break;
                    case "tiempo_maximo": TiempoMáximo = int.Parse(parametro[1]); break;
                    case "rutaRespaldo": RutaRespaldo = parametro[1]; break;
                }
            }
        }
    }
}
