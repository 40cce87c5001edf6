/*
 * Indexes the files in the configured folder named S_V5600_HT_<a>_<b>.txt and sorts them in
 * descending order by the two numeric name parts. It then searches them line by line for a record
 * whose field 165 equals a given id. Ordenar must run before BuscarID, which walks the Archivos
 * table that Ordenar fills. Ruta is copied from the settings in the constructor, so the settings
 * must be loaded first.
 */
using System;
using System.IO;

namespace V5600
{
    class LectorArchivo
    {
        public string Ruta;
        public string[,] Archivos;

        public LectorArchivo()
        {
            this.Ruta = Interfaz_V5600.Ruta;
        }

        public void Ordenar()
        {
            String[] lista = Directory.GetFiles(Ruta, "S_V5600_HT_*.txt");
            string[,] filtrado = new string[lista.Length,3];
            int n = lista.Length;

            for (int i = 0; i < lista.Length; i++)
            {
                // Takes the text between the prefix and ".txt", which assumes Ruta ends with a
                // path separator. For Ruta "C:\d\" (5 chars) and "C:\d\S_V5600_HT_12_34.txt" (25
                // chars), recorte = 25 - 15 - 5 = 5 and Substring(16, 5) gives "12_34".
                int recorte = (lista[i].Length - 15) - Ruta.Length;
                string temp = lista[i].Substring(Ruta.Length + 11, recorte);
                // A name with no '_' in that part makes hs[1] throw. Parts after a second '_' are
                // ignored.
                String[] hs = temp.Split('_');
                filtrado[i, 0] = lista[i];
                filtrado[i, 1] = hs[0];
                filtrado[i, 2] = hs[1];
            }

            // Exchange sort over rows, O(n²): the row with the larger first part moves up, and
            // ties are broken by the larger second part. The first part is compared with
            // int.Parse, so it must fit in an int.
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (int.Parse(filtrado[i, 1]) < int.Parse(filtrado[j, 1]))
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            string aux = filtrado[i, k];
                            filtrado[i, k] = filtrado[j, k];
                            filtrado[j, k] = aux;
                        }
                    }
                    else if (long.Parse(filtrado[i, 1]) == long.Parse(filtrado[j, 1]))
                    {
                        if (long.Parse(filtrado[i, 2]) < long.Parse(filtrado[j, 2]))
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                string aux = filtrado[i, k];
                                filtrado[i, k] = filtrado[j, k];
                                filtrado[j, k] = aux;
                            }
                        }
                    }
                }
            }
            this.Archivos = filtrado;
        }

        /// <summary>
        /// Tries files in sorted order and returns the first line whose pipe-separated field at
        /// index 165 equals idRegistro, or null when no file has one. Archivos.Length/3 is the row
        /// count, because each row has three columns. A line with fewer than 166 fields throws, and
        /// the exception reaches WebServer.GetRequest.
        /// </summary>
        public string BuscarID(string idRegistro)
        {
            for (int i = 0; i < Archivos.Length/3; i++)
            {
                using StreamReader sr = new StreamReader(Archivos[i, 0]);
                string line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    String[] registros = line.Split('|');
                    if (registros[165] == idRegistro)
                    {
                        sr.Close();
                        // Each '♪' becomes '\r', the segment separator of the messages WebServer
                        // sends out.
                        return line.Replace('♪', '\r');
                    }
                }
                sr.Close();
            }
            return null;
        }
    }
}
