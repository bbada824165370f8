using System;
using System.IO;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// The add-in's log: one timestamped line per call, appended to oblaro-addin.log in the temp
    /// folder. Logging never throws, so it is safe inside host callbacks.
    /// </summary>
    internal static class Log
    {
        internal static readonly string FilePath = Path.Combine(Path.GetTempPath(), "oblaro-addin.log");
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
