using System;
using System.Collections.Generic;
using System.IO;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// A session's log: time-stamped lines, written out to a file for viewing.
    /// </summary>
    public static class Log
    {
        public static string GenerateLogString(string message)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
        }

        /// <summary>
        /// Writes the lines to a new temporary text file and returns its path, or null when it
        /// cannot be written.
        /// </summary>
        public static string OutputLogToTempFile(IEnumerable<string> log)
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "GrouperLog_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllLines(path, log);
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
