using System;
using System.Collections.Generic;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Two FileVMs are the same file when their paths match, case ignored as on Windows.
    /// </summary>
    public class FileVmComparer : IEqualityComparer<FileVM>
    {
        public bool Equals(FileVM x, FileVM y)
        {
            if (x == null || y == null) return x == y;
            return string.Equals(x.FilePath, y.FilePath, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(FileVM obj)
        {
            return obj.FilePath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FilePath);
        }
    }
}
