/*
 * Loads the native grouping modules listed in plugins.txt and keeps them in a dictionary keyed by
 * the name each module reports. Initialise must run first. It turns each listed entry into a DLL
 * path, loads it through pGrouper, and stops at the first failure, recording the reason in
 * LastError. The lookup methods then read from the dictionary, and Dispose frees every loaded
 * module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GrouperCSharpAPI
{
    public class PluginManager : IDisposable
    {
        public class PluginElement
        {
            public string Name;
            public string Description;
            public string Protocol;
            public int VersionMajor;
            public int VersionMinor;
        }

        /// <summary>
        /// Each place in Initialise that sets this message then returns false, so it describes the
        /// most recent failed Initialise.
        /// </summary>
        public string LastError;

        /// <summary>
        /// Modules loaded before a failing entry stay in the dictionary after a false return.
        /// </summary>
        public bool Initialise(string pluginDir, string pluginDataDir)
        {
            _pluginDir      = pluginDir;
            _pluginDataDir  = pluginDataDir;
            var fileName    = Path.Combine(pluginDir, "plugins.txt");

            if (!File.Exists(fileName))
            {
                LastError = "Could not find " + fileName + " please check installation.";
                return false;
            }

		    try
		    {
                using (var sr = new StreamReader(fileName))
                {
                    string curLine;

                    // Each line gives at most one module name. Leading spaces and tabs are
                    // skipped, a '#' before any data makes the line a comment, and the name ends
                    // at the first '#', space or tab. Example: "  Foo  # note" in a 64-bit process
                    // gives pluginDir, a separator and "Foo_x64.dll". Blank lines give nothing.
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        var DataStarted = false;
                        var dllPath     = new StringBuilder(pluginDir);
                        
                        dllPath.Append(Path.DirectorySeparatorChar);

                        for (var i = 0; i < curLine.Length; ++i)
                        {
                            if (!DataStarted)
                            {
                                if (curLine[i] == '#')
                        		    break;
                                else if (curLine[i] != '\t' && curLine[i] != ' ')
								    DataStarted = true;
                            }

                            if (DataStarted)
                            {
                                if (curLine[i] == '#' || curLine[i] == '\t' || curLine[i] == ' ')
                        		    break;
                            
                                dllPath.Append(curLine[i]);
                            }
                        }

                        if (DataStarted)
                        {
                            // A process can only load native code of its own bitness, so 64-bit
                            // processes use the "_x64" build.
                            if (Environment.Is64BitProcess)
                            {
                                dllPath.Append("_x64");
                            }

                            dllPath.Append(".dll");

                            var loadedDll = new pGrouper();

                            // LoadGrouperDLL returns false when the module rejects its data
                            // directory or reports an empty name. It throws when the file is
                            // missing, cannot be loaded or reports another interface version, and
                            // those throws reach the catch below.
                            if (loadedDll.LoadGrouperDLL(dllPath.ToString(), pluginDataDir))
                            {
                                // Keyed by the module's reported name, not its file name. A second
                                // module reporting the same name makes Add throw; that module is
                                // freed, and the catch below turns the throw into a false return.
                                try
                                {
                                    _list.Add(loadedDll.GetName(), loadedDll);
                                }
                                catch
                                {
                                    loadedDll.Dispose();
                                    throw;
                                }
                            }
                            else
                            {
                                LastError = @"Logic module """ + dllPath + @""" failed to initialise, check your installation's data directory.";
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
		    catch (Exception e)
		    {
                // Any exception from reading plugins.txt or loading a module ends here, so
                // Initialise reports every failure through its return value instead of throwing.
                LastError = "Logic module failed with error \"" + e.Message + "\"\n please check installation";
			    return false;
		    }
        }

        public List<PluginElement> ListPlugins()
        {
            return _list.Select(item => 
                new PluginElement
                { 
                    Name = item.Key, 
                    VersionMajor = item.Value.GetVersionMjr(), 
                    VersionMinor = item.Value.GetVersionMnr(), 
                    Protocol = item.Value.GetProtocolFormat(),
                    Description = item.Value.GetDescription()
                }).ToList();
        }

        /// <summary>
        /// When no module of that name is loaded, both numbers are -1 and the result is false.
        /// </summary>
        public bool GetPluginVersion(string pluginName, out Int32 versionMajor, out Int32 versionMinor)
        {
            if (_list.ContainsKey(pluginName))
            {
                versionMajor = _list[pluginName].GetVersionMjr();
                versionMinor = _list[pluginName].GetVersionMnr();
                return true;
            }

            versionMajor = -1;
            versionMinor = -1;
            return false;
        }

        /// <summary>
        /// A module is returned only when both its name and its major version match; any other
        /// request gets null, which callers must check.
        /// </summary>
        public pGrouper GetPlugin(string pluginName, int versionMajor)
        {
            if (_list.ContainsKey(pluginName) && (_list[pluginName].GetVersionMjr() == versionMajor))
                return _list[pluginName];

            return null;
        }

        public string GetPluginDir()
        {
            return _pluginDir;
        }

        public string GetPluginDataDir()
        {
            return _pluginDataDir;
        }

        ~PluginManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path frees the modules. The finalizer path leaves the
        /// dictionary alone, since each pGrouper has its own finalizer that frees its library.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                foreach (var item in _list)
                {
                    item.Value.Dispose();
                }
                _list.Clear();
            }
            _disposed = true;
        }

        /// <summary>
        /// Names are compared case-sensitively, because the dictionary uses the default string
        /// comparer.
        /// </summary>
        private readonly Dictionary<string, pGrouper> _list = new Dictionary<string, pGrouper>();

        private bool _disposed = false;
        private string _pluginDir;
        private string _pluginDataDir;
    }
}
