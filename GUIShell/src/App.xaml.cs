using System;
using System.IO;
using System.Windows;
using GrouperCSharpAPI;
using GUIShell.Properties;

namespace GUIShell
{
    /// <summary>
    /// The GUI's start. Loads the plugins from Plugins and PluginData beside the executable, as
    /// HRGGrouperc does, and shows the main window; when loading fails it shows LastError and stops.
    /// </summary>
    public partial class App : Application
    {
        private readonly PluginManager _plugins = new PluginManager();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string workingdir = AppDomain.CurrentDomain.BaseDirectory;
            string plugindatafolder = Path.Combine(workingdir, "PluginData");

            if (!_plugins.Initialise(Path.Combine(workingdir, "Plugins"), plugindatafolder))
            {
                MessageBox.Show(_plugins.LastError, "GUIShell", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            new MainWindow(_plugins, plugindatafolder).Show();
        }

        /// <summary>
        /// Saves the settings and disposes the plugins.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Settings.Default.Save();
            _plugins.Dispose();
            base.OnExit(e);
        }
    }
}
