// Stand-in for the analyzer, a device that can't be had here: a plain MLLP peer that lets the
// interface run, not the device's software.
//   dotnet run stubs/Analizador.cs -- escuchar <puerto>           receives the orders and ACKs each
//   dotnet run stubs/Analizador.cs -- enviar <puerto> <archivo>   sends one message, prints the reply
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args[0] == "escuchar")
{
    TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
    listener.Start();
    while (true)
    {
        using TcpClient cliente = listener.AcceptTcpClient();
        string mensaje = Leer(cliente.GetStream());
        Console.WriteLine(mensaje.Replace('\r', '\n'));
        // MSA-2 echoes the received MSH-10.
        string[] msh = mensaje.Split('\r')[0].Split('|');
        string fecha = DateTime.Now.ToString("yyyyMMddHHmmss");
        string ack = "\x0BMSH|^~\\&|||||" + fecha + "||ACK^ACK|" + fecha + "|P|2.5\rMSA|AA|" + msh[9] + "\r\x1C\r";
        cliente.GetStream().Write(Encoding.ASCII.GetBytes(ack));
    }
}
else
{
    using TcpClient cliente = new TcpClient("127.0.0.1", int.Parse(args[1]));
    cliente.GetStream().Write(Encoding.ASCII.GetBytes("\x0B" + string.Join("\r", File.ReadAllLines(args[2])) + "\r\x1C\r"));
    Console.WriteLine(Leer(cliente.GetStream()).Replace('\r', '\n'));
}

static string Leer(NetworkStream ns)
{
    string mensaje = "";
    byte[] buffer = new byte[8000];
    int leidos;
    while (!mensaje.Contains("\x1C\r") && (leidos = ns.Read(buffer, 0, buffer.Length)) > 0)
        mensaje += Encoding.ASCII.GetString(buffer, 0, leidos);
    return mensaje;
}
