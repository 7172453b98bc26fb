using System;
using System.Diagnostics;
using System.IO;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// Writes errors to the debug output and to LFSRecord2.log beside the program.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Logs an error message.
        /// </summary>
        public static void LogError(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ERROR " + message;
            Debug.WriteLine(line);
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LFSRecord2.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
