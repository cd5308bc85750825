/*
 * Appends timestamped UTF-8 lines to log.txt in the given directory, creating the directory first
 * and rotating the file once it grows past 1 MiB. One process-wide lock serializes all writers,
 * and I/O and access errors are swallowed so a failed write does not reach the caller.
 */
using System;
using System.IO;
using System.Text;

namespace EvlaRio.Core
{
    /// <summary>Einfaches Logbuch</summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        /// <summary>Schreibt eine Zeile in die Logdatei</summary>
        public static void Write(string directory, string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(directory);
                    var file = Path.Combine(directory, "log.txt");
                    // Rotation keeps only one older file: log.old.txt is overwritten each time, so
                    // at most the current file and the previous megabyte or so survive.
                    if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024)
                    {
                        File.Copy(file, Path.Combine(directory, "log.old.txt"), true);
                        File.Delete(file);
                    }
                    File.AppendAllText(file,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message +
                        Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (IOException)
            {
                // Das Logbuch darf nie selbst Fehler machen.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
