/*
 * Exercises the interface end to end: each test gives the static Interfaz_V5600 settings a fresh
 * temporary folder and free ports, starts a WebServer, sends MLLP-framed HL7 over a TcpClient and
 * checks the reply, the files written and the log lines. Consultas (QBP^ZOS) look up the stored
 * order line, OUL results are saved and ACKed, and ORL replies are ACKed with the last query's
 * MSH-10. Servers from earlier tests stay alive on background threads, so tests tell their own
 * traffic apart by the folder path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The settings are static fields of Interfaz_V5600, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V5600.Tests
{
    /// <summary>
    /// Starts WebServer as Program does, with its folders in a new temporary folder, and talks to
    /// it over MLLP as the analyzer would.
    /// </summary>
    public class PruebasInterfaz
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder; the trailing
        /// slash lets file names be appended directly.
        /// </summary>
        readonly string Carpeta = Directory.CreateTempSubdirectory().FullName + "/";

        /// <summary>
        /// The stored order line for specimen M1; the folder in it tells this test's order apart.
        /// </summary>
        string Orden => "MSH♪" + Carpeta + new string('|', 165) + "M1";

        /// <summary>
        /// Binding port 0 makes the OS choose an unused port, which is read back and released for
        /// the server to take.
        /// </summary>
        static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        /// <summary>
        /// The specimen id goes in QPD-3 and the correlativo in MSH-10, which the replies and log
        /// lines are matched against.
        /// </summary>
        static string Consulta(string id, string correlativo) =>
            "MSH|^~\\&|||||20261213120000||QBP^ZOS^QBP_ZOS|" + correlativo + "|P|2.5||||||UNICODE UTF-8|||\rQPD|ZOS^Lab Order Specimen Query|Q|" + id + "|||||||A||\r";

        /// <summary>
        /// Every setting is written before Arrancar, which connects on PuertoLocal; the order file
        /// S_V5600_HT_1_1.txt holds the single line Orden for specimen M1.
        /// </summary>
        TcpClient Iniciar(int tamañoMáximo = 8000)
        {
            Directory.CreateDirectory(Carpeta + "respaldo/");
            File.WriteAllText(Carpeta + "S_V5600_HT_1_1.txt", Orden + "\n");
            Interfaz_V5600.Ruta = Carpeta;
            Interfaz_V5600.RutaResultado = Carpeta;
            Interfaz_V5600.RutaRespaldo = Carpeta + "respaldo/";
            Interfaz_V5600.Logs = Carpeta + "log.txt";
            Interfaz_V5600.PuertoLocal = PuertoLibre();
            Interfaz_V5600.IpMaquina = "127.0.0.1";
            Interfaz_V5600.PuertoMáquina = PuertoLibre();
            Interfaz_V5600.TamañoMáximo = tamañoMáximo;
            Interfaz_V5600.TiempoMáximo = 300;
            return Arrancar();
        }

        /// <summary>
        /// Builds and starts the server as Program.Main does, and connects to it on PuertoLocal.
        /// </summary>
        static TcpClient Arrancar()
        {
            WebServer server = new WebServer();
            server.Iniciar();
            // Listen blocks, so it runs on a background thread that does not keep the test process
            // alive.
            new Thread(server.Listen) { IsBackground = true }.Start();
            // With ReceiveTimeout, a read that gets no reply throws after 15 s instead of hanging
            // the test.
            return new TcpClient("127.0.0.1", Interfaz_V5600.PuertoLocal) { ReceiveTimeout = 15000 };
        }

        /// <summary>
        /// Reads until the MLLP end block FS CR has arrived or the peer closes; a connection closed
        /// with nothing sent yields "", which tests use to detect a dropped connection.
        /// </summary>
        static string Leer(NetworkStream ns)
        {
            string mensaje = "";
            byte[] buffer = new byte[8000];
            int leidos;
            while (!mensaje.Contains("\x1C\r") && (leidos = ns.Read(buffer, 0, buffer.Length)) > 0)
                mensaje += Encoding.ASCII.GetString(buffer, 0, leidos);
            return mensaje;
        }

        static string Enviar(TcpClient cliente, string mensaje)
        {
            // Frames the message with VT at the start and FS CR at the end.
            byte[] datos = Encoding.ASCII.GetBytes("\x0B" + mensaje + "\x1C\r");
            cliente.GetStream().Write(datos, 0, datos.Length);
            return Leer(cliente.GetStream());
        }

        string[] Log() => File.ReadAllLines(Carpeta + "log.txt");

        [Fact]
        public void ConfiguracionSeLeeDeSuRutaFijaYElServidorAtiendeEnPuertoLocal()
        {
            string conf = @"C:\ripit\conf_V5600.txt";
            int puerto = PuertoLibre();
            File.WriteAllText(conf, "ruta=" + Carpeta + "\npuertoLocal=" + puerto + "\nlogs=l.txt\nSIZE_MAX=100\ntiempo_maximo=50\n");
            Interfaz_V5600.CargarConfiguración();
            // The tuple compares all five loaded settings in one assertion.
            Assert.Equal((Carpeta, puerto, "l.txt", 100, 50), (Interfaz_V5600.Ruta, Interfaz_V5600.PuertoLocal, Interfaz_V5600.Logs, Interfaz_V5600.TamañoMáximo, Interfaz_V5600.TiempoMáximo));

            using (TcpClient cliente = Arrancar())
                Assert.True(cliente.Connected);

            File.WriteAllText(conf, "ruta=" + Carpeta + "\n");
            Interfaz_V5600.CargarConfiguración();
            // With only ruta present, the other settings must come back to these defaults.
            Assert.Equal((@"C:\ripit\log_V5600.txt", 8000, 6000), (Interfaz_V5600.Logs, Interfaz_V5600.TamañoMáximo, Interfaz_V5600.TiempoMáximo));
            File.Delete(conf);
        }

        [Fact]
        public void ResultadoSeGuardaEnResultadoYRespaldoYSeConfirma()
        {
            TcpClient cliente = Iniciar();
            string mensaje = "MSH|^~\\&|||||20261213120000||OUL^R23^OUL_R23|C7|P|2.5||||||UNICODE UTF-8|||\rSPM|1|M1\r";
            string respuesta = Enviar(cliente, mensaje);

            string archivo = "R_V5600_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            string resultado = File.ReadAllText(Carpeta + archivo);
            // The stored result has each segment end in CR LF.
            Assert.Contains("UNICODE UTF-8|||\r\nSPM|1|M1\r\n", resultado);
            Assert.Equal(resultado, File.ReadAllText(Carpeta + "respaldo/" + archivo));

            Assert.EndsWith("\rMSA|AA|C7\r\x1C\r", respuesta);
            // Split on '|' puts MSH-7 at index 6, because MSH-1 is the separator itself; the
            // timestamp must carry milliseconds.
            DateTime msh7 = DateTime.ParseExact(respuesta.Split('|')[6], "yyyyMMddHHmmss.fff", CultureInfo.InvariantCulture);
            Assert.InRange(msh7, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            // Exactly one log line: a number, the kind, the received frame and the reply, with CR
            // written as ♪.
            Assert.Matches(@"^\d+;Recepcion;.*\|C7\|.*SPM\|1\|M1♪\x1C♪;\x0BMSH.*♪MSA\|AA\|C7♪\x1C♪$", Log().Single());

            // A failed write closes only this connection; the next one is still served.
            Directory.Delete(Carpeta + "respaldo/", true);
            // With the backup folder gone the write fails and the server closes the connection
            // without replying.
            Assert.Equal("", Enviar(cliente, mensaje));
            Directory.CreateDirectory(Carpeta + "respaldo/");
            using TcpClient otro = new TcpClient("127.0.0.1", Interfaz_V5600.PuertoLocal) { ReceiveTimeout = 15000 };
            Assert.EndsWith("\rMSA|AA|C7\r\x1C\r", Enviar(otro, mensaje));
        }

        [Fact]
        public void ConsultaRecibeLaOrdenGuardadaONoEncontrada()
        {
            TcpClient cliente = Iniciar();
            // A found order is returned as stored, with ♪ turned back into CR.
            Assert.Equal("\x0B" + Orden.Replace('♪', '\r') + "\x1C\r", Enviar(cliente, Consulta("M1", "Q1")));

            string noEncontrada = Enviar(cliente, Consulta("X9", "Q2"));
            Assert.Contains("||RSP^ZOS^RSP_ZOS|", noEncontrada);
            // For an unknown id the reply is RSP^ZOS with QAK-2 NF, and the query id echoed in
            // QPD-3; both timestamps end in .000.
            Assert.Matches(@"\rQAK\|\d{14}\.000\|NF\|.*\rQPD\|ZOS\^Lab Order Specimen Query\|\d{14}\.000\|X9\|", noEncontrada);

            string[] log = Log();
            Assert.Matches(@"^\d+;Solicitud;.*\|Q1\|.*;\x0BMSH♪" + Regex.Escape(Carpeta) + @"\|+M1\x1C♪$", log[0]);
            Assert.Matches(@"^\d+;Solicitud;.*\|Q2\|.*\|NF\|.*\|X9\|.*$", log[1]);
        }

        [Fact]
        public void RespuestaDeOrdenSeConfirmaConElCorrelativoDeLaUltimaConsulta()
        {
            TcpClient cliente = Iniciar();
            Enviar(cliente, Consulta("M1", "Q5"));
            // The MSA-2 of this ORL is acknowledged using Q5, the MSH-10 of the preceding query,
            // not the ORL's own R8.
            string respuesta = Enviar(cliente, "MSH|^~\\&|||||20261213120000||ORL^O22^ORL_O22|R8|P|2.5||||||UNICODE UTF-8|||\rMSA|AA|Q5\r");
            Assert.Contains("||ACK^ACK|", respuesta);
            Assert.EndsWith("\rMSA|AA|Q5\rERR|||0|W\r\x1C\r", respuesta);
        }

        [Fact]
        public async Task OrdenEncoladaSeEnviaAlAnalizadorYSeRegistra()
        {
            TcpClient cliente = Iniciar();
            // The listener plays the analyzer on PuertoMáquina and is started before the query so
            // the server's outgoing connection finds it.
            TcpListener analizador = new TcpListener(IPAddress.Loopback, Interfaz_V5600.PuertoMáquina);
            analizador.Start();
            Enviar(cliente, Consulta("M1", "Q1"));

            string ack = "\x0BMSH|^~\\&|||||||ACK^ACK|A1|P|2.5\rMSA|AA|A1\r\x1C\r";
            string recibido;
            do
            {
                // A server of an earlier test may send its own queue here first.
                using TcpClient maquina = await analizador.AcceptTcpClientAsync(new CancellationTokenSource(15000).Token);
                recibido = Leer(maquina.GetStream());
                maquina.GetStream().Write(Encoding.ASCII.GetBytes(ack));
            } while (!recibido.Contains(Carpeta));
            analizador.Stop();
            Assert.Equal("\x0B" + Orden.Replace('♪', '\r') + "\x1C\r", recibido);

            string linea = "";
            // Polls for up to about 10 s, since the Analisis line may be written after the ACK
            // reaches the server.
            for (int i = 0; i < 100 && linea == ""; i++, Thread.Sleep(100))
                linea = Log().FirstOrDefault(l => l.Contains(";Analisis;") && l.Contains(Carpeta)) ?? "";
            Assert.Matches(@"^\d+;Analisis;", linea);
            // The log keeps the framed order with CR as ♪, then the analyzer's ACK.
            Assert.EndsWith(";" + ("\x0B" + Orden + "\x1C\r").Replace('\r', '♪') + ";" + ack.Replace('\r', '♪'), linea);
        }

        [Fact]
        public void LectorBuscaPrimeroEnElArchivoMasNuevo()
        {
            // As strings 9_99 would sort last and 10_3 after 10_12; the expected result, 10_12, is
            // the newest only when both numbers are compared as numbers.
            foreach (string nombre in new[] { "2_1", "10_3", "10_12", "9_99" })
                File.WriteAllText(Carpeta + "S_V5600_HT_" + nombre + ".txt", nombre + new string('|', 165) + "M1\n");
            Interfaz_V5600.Ruta = Carpeta;
            LectorArchivo lector = new LectorArchivo();
            lector.Ordenar();
            Assert.StartsWith("10_12|", lector.BuscarID("M1"));
        }

        [Fact]
        public void MensajeMayorQueSizeMaxCierraLaConexionSinRespuesta()
        {
            // SIZE_MAX of 100 makes the 200-byte frame too large.
            TcpClient cliente = Iniciar(100);
            // 200 bytes framed, read in two reads of 100.
            Assert.Equal("", Enviar(cliente, "MSH|" + new string('x', 193)));

            using TcpClient otro = new TcpClient("127.0.0.1", Interfaz_V5600.PuertoLocal) { ReceiveTimeout = 15000 };
            // A new connection is still served; no query has been sent to this server, so MSA-2
            // comes back empty.
            Assert.EndsWith("\rMSA|AA|\rERR|||0|W\r\x1C\r", Enviar(otro, "MSH|^~\\&|||||||ORL^O22^ORL_O22|R1|P|2.5\r"));
        }
    }
}
