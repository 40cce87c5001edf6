/*
 * Holds one received message and, for queries, the message later forwarded to the configured
 * machine together with its reply. WebServer fills the fields. finProcesamientoRecepcion and
 * finProcesamientoAnalisis stamp end times and durations, and generarLog appends one
 * semicolon-separated line per event to the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace V5600
{
    class Request
    {
        #region "Mensajes transmitidos"
        public int id;
        /// <summary>
        /// Shared by all instances; each constructor call takes its current value and increments
        /// it, so ids run 0, 1, 2 and so on.
        /// </summary>
        public static int semilla_id = 0;
        public string ss_mensaje_recepcionado;
        public string ss_mensaje_respuesta;
        public DateTime ss_timestamp_llegada;
        public TimeSpan ss_timestamp_procesamiento;
        public DateTime ss_timestamp_respuesta;
        public string aa_mensaje_enviado;
        public string aa_mensaje_recivido;
        public DateTime aa_timestamp_envio;
        public TimeSpan aa_timestamp_procesamiento;
        public DateTime aa_timestamp_respuesta;
        #endregion

        /// <summary>
        /// Parsed values keyed by name. WebServer.GetRequest always adds "Tipo" and adds the other
        /// keys depending on the message type.
        /// </summary>
        public Dictionary<string, string> Post = new Dictionary<string, string>();

        public Request(DateTime tiempollegada)
        {
            id = semilla_id++;
            ss_timestamp_llegada = tiempollegada;
        }

        public void finProcesamientoRecepcion()
        {
            ss_timestamp_respuesta = DateTime.Now;
            // Time from arrival to this call; arriving at t and calling at t+250 ms gives 250 ms.
            ss_timestamp_procesamiento = ss_timestamp_respuesta - ss_timestamp_llegada;
        }

        public void finProcesamientoAnalisis()
        {
            aa_timestamp_respuesta = DateTime.Now;
            // aa_timestamp_envio must be set before this call, or the span is measured from
            // DateTime.MinValue.
            aa_timestamp_procesamiento = aa_timestamp_respuesta - aa_timestamp_envio;
        }

        /// <summary>
        /// Post["Tipo"] must exist, or KeyNotFoundException is thrown. Each '\r' in a message is
        /// written as '♪' so the record stays on one log line. Recepcion ignores the flag, while
        /// for other types true logs the receiving leg and false the forwarding leg. Times use a
        /// 12-hour clock with AM/PM.
        /// </summary>
        public void generarLog(bool solicitud)
        {
            StreamWriter sw = new StreamWriter(Interfaz_V5600.Logs, true);
            Console.WriteLine(Post["Tipo"]);
            Console.WriteLine(ss_mensaje_recepcionado.Replace('\r', '\n'));

            if (Post["Tipo"] == "Recepcion")
            {
                sw.WriteLine("{0};Recepcion;{1};{2};{3};{4};{5}", id, ss_timestamp_llegada.ToString("dd/MM/yyyy hh:mm:ss.fff tt"), ss_timestamp_respuesta.ToString("dd/MM/yyyy hh:mm:ss.fff tt"), ss_timestamp_procesamiento.TotalMilliseconds, ss_mensaje_recepcionado.Replace('\r', '♪'), ss_mensaje_respuesta.Replace('\r', '♪'));
            }
            else
            {
                if (solicitud)
                {
                    sw.WriteLine("{0};Solicitud;{1};{2};{3};{4};{5}", id, ss_timestamp_llegada.ToString("dd/MM/yyyy hh:mm:ss.fff tt"), ss_timestamp_respuesta.ToString("dd/MM/yyyy hh:mm:ss.fff tt"), ss_timestamp_procesamiento.TotalMilliseconds, ss_mensaje_recepcionado.Replace('\r', '♪'), ss_mensaje_respuesta.Replace('\r', '♪'));
                }
                else
                {
                    sw.WriteLine("{0};Analisis;{1};{2};{3};{4};{5}", id, aa_timestamp_envio.ToString("dd/MM/yyyy hh:mm:ss.fff tt"), aa_timestamp_respuesta.ToString("dd/MM/yyyy hh:mm:ss.fff tt"), aa_timestamp_procesamiento.TotalMilliseconds, aa_mensaje_enviado.Replace('\r', '♪'), aa_mensaje_recivido.Replace('\r', '♪'));
                }
            }

            sw.Close();
        }
    }
}
