using System;
using System.IO;
using GrouperCSharpAPI;

namespace GrouperTests
{
    /// <summary>
    /// The stand-in plugins laid beside the test assembly, loaded as the programs load them.
    /// </summary>
    public sealed class LoadedPlugins : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string PluginDir = Path.Combine(Dir, "Plugins");
        public static readonly string DataDir = Path.Combine(Dir, "PluginData");

        public readonly PluginManager Manager = new PluginManager();

        /// <summary>A fresh empty folder under the system temp folder.</summary>
        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public LoadedPlugins()
        {
            if (!Manager.Initialise(PluginDir, DataDir))
                throw new InvalidOperationException(Manager.LastError);
        }

        public void Dispose()
        {
            Manager.Dispose();
        }
    }
}
