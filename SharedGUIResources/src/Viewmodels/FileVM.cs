using System.IO;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// A file in a history list, shown by its file name.
    /// </summary>
    public class FileVM
    {
        public FileVM()
        {
        }

        public FileVM(string filePath)
        {
            FilePath = filePath;
            FriendlyName = Path.GetFileName(filePath);
        }

        public string FilePath { get; set; }

        public string FriendlyName { get; set; }

        public override string ToString()
        {
            return FriendlyName;
        }
    }
}
