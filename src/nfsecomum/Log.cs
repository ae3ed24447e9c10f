/*
 * Appends timestamped lines to integrador.log in the base directory; the lock serializes writers
 * within one process, and the timestamp is local time with milliseconds.
 */
using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private static readonly object trava = new object();

        public static void WriteLine(string texto)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "integrador.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
            }
        }
    }
}
