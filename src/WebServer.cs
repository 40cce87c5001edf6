/*
 * Runs a TCP server that serves one client at a time, reading messages until "\x1C\r" arrives and
 * answering on the same stream. OUL^R23 results are appended to daily result and backup files and
 * acknowledged. ORL^O22 replies get an ACK quoting the last query's control id. Any other message
 * is taken as a query whose id is looked up through LectorArchivo. Query answers also wait in
 * PorProcesar until a background task forwards the whole queue to the configured machine. That
 * queue and Correlativo are shared by the listener thread and the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace V5600
{
    class WebServer
    {
        TcpListener Listener;
        LectorArchivo Lector;
        /// <summary>
        /// Queries waiting to be forwarded; ProcesarSolicitud adds to it and EnviarAnalisis empties
        /// it.
        /// </summary>
        List<Request> PorProcesar;
        /// <summary>
        /// Control id of the latest query; used in the ACK to ORL^O22 messages.
        /// </summary>
        string Correlativo;

        /// <summary>
        /// Indexes the files once, printing the time before and after, and binds to all local
        /// interfaces on PuertoLocal.
        /// </summary>
        public WebServer()
        {
            Lector = new LectorArchivo();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss"));
            Lector.Ordenar();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss"));
            PorProcesar = new List<Request>();
            Listener = new TcpListener(new IPEndPoint(IPAddress.Any, Interfaz_V5600.PuertoLocal));
        }

        public void Iniciar()
        {
            Listener.Start();
            Console.WriteLine(string.Format("Interfaz iniciada en localhost: {0}", Interfaz_V5600.PuertoLocal));
            // Stopping the listener makes a blocked AcceptTcpClient throw, which ends Listen
            // through its outer catch and finally.
            Console.CancelKeyPress += (s, e) =>
            {
                Console.WriteLine("Deteniendo interfaz...");
                DetenerServidor();
            };
            Task.Run(() => ConsultaEspera());
        }

        /// <summary>
        /// Checks every 500 ms against the newest queued request, so the batch goes out only after
        /// TiempoMáximo ms without a new query. With 6000, queries at t=0 and t=4000 ms are both
        /// sent soon after t=10000 ms.
        /// </summary>
        private void ConsultaEspera()
        {
            while(true)
            {
                if(PorProcesar.Count > 0)
                {
                    Request r = PorProcesar.Last();
                    TimeSpan temp = DateTime.Now - r.ss_timestamp_llegada;
                    Console.WriteLine("Segundos "+temp.TotalMilliseconds);
                    if (temp.TotalMilliseconds > Interfaz_V5600.TiempoMáximo)
                    {
                        EnviarAnalisis();
                    }
                }
                Thread.Sleep(500);
            }
        }

        private void DetenerServidor()
        {
            Listener.Stop();
        }
        
        public void Listen()
        {
            try
            {
                while(true)
                {
                    // The buffer is as large as the message limit and is reused for every read on
                    // this client.
                    byte[] myReadBuffer = new byte[Interfaz_V5600.TamañoMáximo];

                    // Clients are accepted one after another; the next one waits until the current
                    // connection ends.
                    TcpClient tc = Listener.AcceptTcpClient();
                    try
                    {
                        NetworkStream ns = tc.GetStream();

                        while (true)
                        {
                            int numberOfBytesRead;
                            string myCompleteMessage = "";
                            // Appends each read as ASCII until the text contains "\x1C\r". A read
                            // of 0 means the peer closed. Going over TamañoMáximo characters
                            // forces the count to 0, which drops the connection. Bytes after the
                            // terminator in the same read stay in this message.
                            do
                            {
                                numberOfBytesRead = ns.Read(myReadBuffer, 0, myReadBuffer.Length);
                                if (numberOfBytesRead == 0)
                                    break;
                                myCompleteMessage += System.Text.Encoding.ASCII.GetString(myReadBuffer, 0, numberOfBytesRead);
                                if (myCompleteMessage.Length > Interfaz_V5600.TamañoMáximo)
                                {
                                    numberOfBytesRead = 0;
                                    break;
                                }
                            } while (!myCompleteMessage.Contains("\x1C\r"));
                        
                            // Zero marks a close or an oversized message; leaving the loop lets
                            // finally close the client.
                            if (numberOfBytesRead == 0)
                                break;

                            DateTime tiempoRecepcion = DateTime.Now;
                            Request request = GetRequest(myCompleteMessage, tiempoRecepcion);
                            // Runs on this thread, so the reply is written before the next read.
                            ProcessRequest(request, ns);
                        }
                    }
                    catch(Exception e)
                    {
                        // The error is printed and finally closes the client, while the outer loop
                        // keeps accepting.
                        Console.WriteLine(e);
                    }
                    finally
                    {
                        tc.Close();
                    }
                }
            }
            catch(Exception e)
            {
                // Reached when accepting fails, for example after the Ctrl+C handler stops the
                // listener.
                Console.WriteLine(e);
            }
            finally
            {
                Listener.Stop();
            }
        }

        /// <summary>
        /// Opens one new connection per queued request, sends its aa_mensaje_enviado and treats a
        /// single Receive of up to TamañoMáximo bytes as the reply before logging an Analisis line.
        /// A failure is printed and the loop moves to the next request.
        /// </summary>
        private void EnviarAnalisis()
        {
            IPEndPoint ipe = new IPEndPoint(IPAddress.Parse(Interfaz_V5600.IpMaquina), Interfaz_V5600.PuertoMáquina);
            for (int i = 0; i < PorProcesar.Count; i++)
            {
                Request request = PorProcesar.ElementAt(i);
                Console.WriteLine("{0}: {1}",i, request.aa_mensaje_enviado.Replace('\r','\n'));
                byte[] mensajeEnviar = System.Text.Encoding.ASCII.GetBytes(request.aa_mensaje_enviado);
                try
                {
                    using Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sender.Connect(ipe);
                    // Set after connecting, so the logged duration covers send and reply only.
                    request.aa_timestamp_envio = DateTime.Now;

                    sender.Send(mensajeEnviar);

                    byte[] bytes = new byte[Interfaz_V5600.TamañoMáximo];
                    int bytesRec = sender.Receive(bytes);
                    request.aa_mensaje_recivido = System.Text.Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    request.finProcesamientoAnalisis();
                    request.generarLog(false);

                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();
                }
                catch(Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            // All entries are removed, including ones whose send failed.
            PorProcesar.Clear();
        }

        #region Metodos Privados
        /// <summary>
        /// A null request comes from empty data or a parse error in GetRequest, and nothing is
        /// written back for it.
        /// </summary>
        private void ProcessRequest(Request request, NetworkStream stream)
        {
            if (request == null)
            {
                return;
            }

            if (request.Post["Tipo"] == "Recepcion")
            {
                ProcesarRecepción(request, stream);
            }
            else if(request.Post["Tipo"] == "RespuestaOrdenLaboratorio")
            {
                ProcesarRespuestaOrdenLaboratorio(request, stream);
            }
            else
            {
                ProcesarSolicitud(request, stream);
            }
        }

        /// <summary>
        /// Appends the message to R_V5600_&lt;yyyyMMdd&gt;.txt under the result folder and then the
        /// backup folder, which must end with a separator since paths are joined by concatenation.
        /// Each '\r' becomes "\r\n" so every HL7 segment gets its own text line. After that it
        /// stamps, logs and returns an MLLP-framed ACK whose MSA echoes the incoming control id.
        /// </summary>
        private void ProcesarRecepción(Request request, NetworkStream stream)
        {
            string fechaActual = DateTime.Now.ToString("yyyyMMdd");
            string filename = "R_V5600_" + fechaActual + ".txt";
            string defaultSeparator = "\r";
            string desiredSeparator = "\r\n";
            string text = request.Post["requerimiento"].Replace(defaultSeparator, desiredSeparator);
            string rutaResultadoTotal = Interfaz_V5600.RutaResultado + filename;
            string rutaRespaldoTotal = Interfaz_V5600.RutaRespaldo + filename;

            StreamWriter sw = new StreamWriter(rutaResultadoTotal, true);
            sw.WriteLine(text);
            sw.Close();

            sw = new StreamWriter(rutaRespaldoTotal, true);
            sw.WriteLine(text);
            sw.Close();

            request.finProcesamientoRecepcion();

            // Second-level timestamp with milliseconds fixed at ".000".
            fechaActual = DateTime.Now.ToString("yyyyMMddHHmmss") + ".000";
            string correlativo = request.Post["correlativo"];

            string responder = "\x0BMSH|^~\\&|||||" + fechaActual + "||ACK^ACK|" + fechaActual + "|P|2.5||||||UNICODE UTF-8|||\r";
            responder += "MSA|AA|" + correlativo + "\r";
            responder += "\x1C\r";
            request.ss_mensaje_respuesta = responder;
            request.generarLog(true);
            
            Console.WriteLine(responder.Replace('\r', '\n'));

            GenerateResponse(responder, stream, "");
        }

        private void ProcesarRespuestaOrdenLaboratorio(Request request, NetworkStream stream)
        {
            string fechaActual = DateTime.Now.ToString("yyyyMMddHHmmss") + ".000";

            string responder = "\x0BMSH|^~\\&|||||" + fechaActual + "||ACK^ACK|" + fechaActual + "|P|2.5||||||UNICODE UTF-8|||\r";
            // Uses the latest query's control id, not this message's; before any query it is null
            // and the field stays empty. This type is not logged.
            responder += "MSA|AA|" + Correlativo + "\r";
            responder += "ERR|||0|W\r";
            responder += "\x1C\r";

            Console.WriteLine(responder.Replace('\r', '\n'));

            GenerateResponse(responder, stream, "");
        }

        /// <summary>
        /// The answer written back is the same message later forwarded by EnviarAnalisis. Queuing
        /// it also restarts the wait in ConsultaEspera.
        /// </summary>
        private void ProcesarSolicitud(Request request, NetworkStream stream)
        {
            Correlativo = request.Post["correlativo"];

            String responder = request.aa_mensaje_enviado;

            request.finProcesamientoRecepcion();
            request.ss_mensaje_respuesta = responder;
            request.generarLog(true);
            PorProcesar.Add(request);

            Console.WriteLine(responder.Replace('\r', '\n'));

            GenerateResponse(responder, stream, "");
        }

        private void GenerateResponse(string content, NetworkStream stream, string responseHeader)
        {
            // Encoding.ASCII turns characters outside ASCII into '?'.
            byte[] respBytes = System.Text.Encoding.ASCII.GetBytes(content);

            stream.Write(respBytes, 0, respBytes.Length);
        }

        /// <summary>
        /// Builds a Request and sets Tipo from the header text. Splitting the whole message on '|'
        /// makes index 6 the MSH date/time and index 9 the MSH control id, because MSH-1 is the '|'
        /// itself. Index 23 counts across all earlier segments. Too short a message or an error in
        /// BuscarID is printed and yields null.
        /// </summary>
        private Request GetRequest(string data, DateTime tiempoRecepcion)
        {
            try
            {
                if (data.Length > 0)
                {
                    Request request = new Request(tiempoRecepcion);
                    String[] datos = data.Split('|');
                    request.ss_mensaje_recepcionado = data;

                    if (data.Contains("OUL^R23^OUL_R23|"))
                    {
                        request.Post.Add("Tipo", "Recepcion");
                        request.Post.Add("requerimiento", data);
                        request.Post.Add("FechaHora", datos[6]);
                        request.Post.Add("correlativo", datos[9]);
                    }
                    else if (data.Contains("ORL^O22^ORL_O22|"))
                    {
                        Console.WriteLine(data.Replace('\r', '\n'));
                        request.Post.Add("Tipo", "RespuestaOrdenLaboratorio");
                        request.Post.Add("correlativo", datos[9]);
                    }
                    else
                    {
                        request.Post.Add("Tipo", "Solicitud");
                        Console.WriteLine(data.Replace('\r', '\n'));
                        string idRegistro = datos[23];
                        string encontrado = Lector.BuscarID(idRegistro);
                        if (encontrado != null)
                        {
                            // Wraps the stored record in MLLP framing: 0x0B before, 0x1C and '\r'
                            // after.
                            request.aa_mensaje_enviado = "\x0B"+ encontrado + "\x1C\r";
                        }
                        else
                        {
                            // RSP^ZOS answer with QAK status NF and a QPD echoing the searched id;
                            // one timestamp serves as time, control id and query tag.
                            string fechaActual = DateTime.Now.ToString("yyyyMMddHHmmss") + ".000";
                            request.aa_mensaje_enviado = "\x0BMSH|^~\\&|||||" + fechaActual + "||RSP^ZOS^RSP_ZOS|" + fechaActual + "|P|2.5||||||UNICODE UTF-8|||\r";
                            request.aa_mensaje_enviado += "QAK|" + fechaActual + "|NF|ZOS^Lab Order Specimen Query|0||\r";
                            request.aa_mensaje_enviado += "QPD|ZOS^Lab Order Specimen Query|" + fechaActual + "|" + idRegistro + "|||||||A||\r\x1C\r";
                        }
                        request.Post.Add("buscado", idRegistro);
                        request.Post.Add("correlativo", datos[9]);
                        request.Post.Add("Consulta", idRegistro);
                    }

                    return request;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }

            return null;
        }

        #endregion
    }
}
