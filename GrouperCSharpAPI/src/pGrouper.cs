/*
 * Wraps one native grouping library. LoadGrouperDLL loads it, checks that its GetVersion export
 * returns GROUPER_INTERFACE_VERSION, reads its name and version numbers, binds the other exports
 * to delegates and asks the library to prepare its data directory. Only then does _Initialised
 * become true, and every later call checks that flag before using the delegates. Group and
 * GetSchema take a caller-owned StringBuilder as an output buffer and say through their return
 * value whether the result fit. Dispose or the finalizer frees the library and clears
 * _Initialised.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GrouperCSharpAPI
{
    public class pGrouper : IDisposable
    {
        public const int GROUPER_INTERFACE_VERSION = 11;

        #region Delegates
        /// <summary>
        /// Each export is called with the cdecl convention, so the native functions must be
        /// declared that way. The ones returning IntPtr give back a pointer that is read as an ANSI
        /// string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DescriptionFunction();
        /// <summary>
        /// The StringBuilder is passed as an ANSI character buffer for the native code to write
        /// into, and bufferSize tells it how much room there is.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GroupFunction(int versionNo, [MarshalAs(UnmanagedType.LPStr)] string payload, [MarshalAs(UnmanagedType.LPStr)] StringBuilder outBuffer, int bufferSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr PluginNameFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 PluginVersionFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool PrepareFunction([MarshalAs(UnmanagedType.LPStr)]string directory);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ProtocolFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SchemaFunction([MarshalAs(UnmanagedType.LPStr)] StringBuilder outBuffer, int bufferSize);
        #endregion

        ~pGrouper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The library handle is unmanaged, so it is freed on both the Dispose and the finalizer
        /// path. Any later call returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
	            return; 
            
            if (_loadedDll != IntPtr.Zero)
            {
                DllHost.FreeLibrary(_loadedDll);
                _loadedDll      = IntPtr.Zero;
                _Initialised    = false;
            }
            
            disposed = true;
        }

        public string GetName()
        {
            return _GrouperName;
        }

        public int GetVersionMjr()
        {
            return _VersionMjr;
        }

        public int GetVersionMnr()
        {
            return _VersionMnr;
        }

        public bool LoadGrouperDLL(string DllPath, string DataDirRoot)
        {
            if (File.Exists(DllPath) && Path.GetExtension(DllPath) == ".dll")
            {
                _loadedDll = DllHost.LoadLibrary(DllPath);

                if (_loadedDll != IntPtr.Zero)
                {
                    var funcGetVersion  =
                        DllHost.LoadFunction<PluginVersionFunction>(_loadedDll, "GetVersion");

                    // Only GetVersion is bound before this check, so a library built for another
                    // interface version is rejected before any other export is looked up.
                    if (funcGetVersion() == GROUPER_INTERFACE_VERSION)
                    {
                        var funcName        =
                            DllHost.LoadFunction<PluginNameFunction>(_loadedDll, "CS_PluginName");
                        var funcVersionMjr  =
                            DllHost.LoadFunction<PluginVersionFunction>(_loadedDll, "CS_VersionMjr");
                        var funcVersionMnr  =
                            DllHost.LoadFunction<PluginVersionFunction>(_loadedDll, "CS_VersionMnr");

                        _GrouperName        = Marshal.PtrToStringAnsi(funcName());
                        _VersionMjr         = funcVersionMjr();
                        _VersionMnr         = funcVersionMnr();

                        _funcPrep           =
                            DllHost.LoadFunction<PrepareFunction>(_loadedDll, "CS_Prepare");
                        _funcGroup          =
                            DllHost.LoadFunction<GroupFunction>(_loadedDll, "CS_Process");
                        _funcProtocal       =
                            DllHost.LoadFunction<ProtocolFunction>(_loadedDll, "CS_ProtocolFormat");
                        _funcGetSchema      =
                            DllHost.LoadFunction<SchemaFunction>(_loadedDll, "CS_GetSchema");
                        _funcDescription    =
                            DllHost.LoadFunction<DescriptionFunction>(_loadedDll, "CS_Description");

                        // The data directory is DataDirRoot joined with the module's reported
                        // name, ending in a separator and an explicit NUL character. For example,
                        // root "data" and name "Foo" give "data\Foo\" on Windows.
                        var dataDir         = Path.Combine(DataDirRoot, _GrouperName) + Path.DirectorySeparatorChar + "\0";

                        // An empty name fails without calling CS_Prepare because && stops early.
                        // Either failure frees the library and returns false.
                        if (!string.IsNullOrEmpty(_GrouperName) && _funcPrep(dataDir))
                        {
                            _Initialised = true;
                            return true;
                        }

                        Dispose();
                        return false;
                    }

                    // The library is freed before the throw, so nothing stays loaded.
                    Dispose();
                    throw new Exception("Plugin is not compatible with this version");
                }

                // LoadLibrary is declared with SetLastError, so the code read here is the one from
                // that failed load.
                throw new Exception("DLL is unloadable (Error Code: " + Marshal.GetLastWin32Error() + ")");
            }

            throw new Exception("Could not find DLL");
        }

        public string GetProtocolFormat()
        {
            if (!_Initialised)
                return "NotInitalised";

            return Marshal.PtrToStringAnsi(_funcProtocal());
        }

        /// <summary>
        /// True only when the module is initialised and the library's returned length is below the
        /// buffer capacity, meaning the schema fit.
        /// </summary>
        public bool GetSchema(StringBuilder outputCache)
        {
            if (!_Initialised)
                return false;

            if (outputCache.Capacity < 1024)
                throw new Exception("Buffer too small");

            return (_funcGetSchema(outputCache, outputCache.Capacity) < outputCache.Capacity);
        }

        /// <summary>
        /// Returns 0 when the result fit in outputCache, otherwise the capacity the caller must
        /// supply before calling again. Example: with capacity 1024 and a native return of 1500,
        /// the result is 1502.
        /// </summary>
        public int Group(int versionMnr, string payload, StringBuilder outputCache)
        {
            if (!_Initialised)
                throw new Exception("Group DLL is not initialised");

            // Buffers under 1024 characters are refused whatever the payload size, so callers must
            // reserve at least that much capacity.
            if (outputCache.Capacity < 1024)
                throw new Exception("Buffer too small");

            int res = _funcGroup(versionMnr, payload, outputCache, outputCache.Capacity);

            // The file exceeds the buffer length if the return value is
            //  greater than or equal to the capacity.
            if (res >= outputCache.Capacity)
                // Don't forget we want a delimiter and a null terminator!
                return (res + 2);

            // If we are here, the file fit.
            return 0;
        }

        internal string GetDescription()
        {
            if (!_Initialised)
                return "NotInitalised";

            return Marshal.PtrToStringAnsi(_funcDescription());
        }

        private string _GrouperName = "";
        private int _VersionMjr = -1;
        private int _VersionMnr = -1;
        private IntPtr _loadedDll = IntPtr.Zero;

        private GroupFunction _funcGroup;
        private PrepareFunction _funcPrep;
        private ProtocolFunction _funcProtocal;
        private SchemaFunction _funcGetSchema;
        private DescriptionFunction _funcDescription;

        private bool _Initialised = false;
        private bool disposed = false;
    }
}
