using System;
using System.Collections.Specialized;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Keeps a persisted list of recent files, newest first.
    /// </summary>
    public static class FileHistory
    {
        /// <summary>
        /// Puts the path first, removing an earlier entry for the same path (case ignored, as on
        /// Windows), so each file is listed once.
        /// </summary>
        public static void AddOrUpdateHistory(StringCollection history, string filePath)
        {
            for (var i = history.Count - 1; i >= 0; i--)
            {
                if (string.Equals(history[i], filePath, StringComparison.OrdinalIgnoreCase))
                    history.RemoveAt(i);
            }
            history.Insert(0, filePath);
        }
    }
}
