/*
 * Hosts the data file viewer page: it builds a view model around a saved session, hands it to a
 * ViewerFunctionControler, and turns the controller's state into grid columns, headers and filter
 * styling. The Loaded handler captures the navigation service and calls Initialise. The
 * controller's OnInitialised then wires UiChanged and queues a first column rebuild, and later
 * UiChanged events queue further rebuilds on the dispatcher. Buttons, key presses and routed
 * commands from the grid's context menus map to controller calls for paging, filtering, opening a
 * data file and launching a single-spell view. Forward navigation away disposes the controller,
 * while back navigation is blocked.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using GrouperCSharpAPI;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using Microsoft.Win32;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using static SharedGUIResources.Tools.InputDataFileViewer;
using SharedGUIResources.Viewmodels;
using ViewerGUI.Controller;
using ViewerGUI.Properties;
using ViewerGUI.Viewmodels;
using PageNavigationOperation = SharedGUIResources.Viewmodels.Pagination.PageNavigationOperation;
using Settings = ViewerGUI.Properties.Settings;

namespace ViewerGUI
{
    /// <summary>
    ///     Interaction logic for Viewer.xaml
    /// </summary>
    public partial class Viewer
    {
        /// <summary>
        /// Routed commands raised from column header and row context menus; their CanExecute and
        /// Executed handlers below locate the column or row from the command parameter.
        /// </summary>
        public static readonly RoutedCommand FilterCommand = new RoutedCommand("FilterColumn", typeof (Viewer));

        public static readonly RoutedCommand ApplyFilterCommand = new RoutedCommand("ApplyFilterColumn", typeof (Viewer));
        public static readonly RoutedCommand RemoveFilterCommand = new RoutedCommand("ClearFilter", typeof (Viewer));

        public static readonly RoutedCommand RemoveAllFilterCommand = new RoutedCommand("ClearAllFilter",
            typeof (Viewer));

        public static readonly RoutedCommand OpenInSingleSpellCommand = new RoutedCommand("OpenInSingleSpellCommand",
            typeof (Viewer));

        /// <summary>
        /// Set while a column rebuild is queued and cleared at the end of RegenerateRdfTable, so a
        /// burst of UiChanged events schedules only one rebuild.
        /// </summary>
        private bool _isUpdating;

        private readonly ViewerVM _model;
        private readonly ViewerFunctionControler _controller;
        private NavigationService _navsvc;

        /// <summary>
        /// Header style for filtered columns, read from the grid's resources in OnLoaded; it is
        /// null before then.
        /// </summary>
        private Style hiLightStyle;

        public Viewer(IProcessesManager processManager, ViewerSessionVM savedSession, PluginManager database,
            Dictionary<string, Schema> schema, RdfMapping rdfMapping)
        {
            _model = new ViewerVM
            {
                Session = savedSession
            };
            _controller = new ViewerFunctionControler(processManager, _model, database, schema, rdfMapping);
            // The OnInitialised handler is attached here, before OnLoaded calls Initialise, so the
            // first initialisation can reach it.
            _controller.OnInitialised += ControllerOnOnInitialised;
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
            InitializeComponent();
            DataContext = _model;
        }

        private void _controller_UIChanged(object sender)
        {
            if (!_isUpdating)
            {
                _isUpdating = true;
                // Background priority lets pending input and rendering run first; the flag stays
                // true until the queued RegenerateRdfTable finishes.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) RegenerateRdfTable);
            }
        }

        private void ControllerOnOnInitialised(object sender)
        {
            // UiChanged is listened to only after initialisation, and this first rebuild is queued
            // directly without setting _isUpdating.
            _controller.UiChanged += _controller_UIChanged;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) RegenerateRdfTable);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The navigation service is stored so the Navigating handler can be removed in
            // OnUnloaded.
            _navsvc = NavigationService;
            _navsvc.Navigating += NavsvcOnNavigating;
            // Initialise runs only once the page is loaded; it leads to ControllerOnOnInitialised,
            // which starts the rebuild cycle.
            _controller.Initialise();
            hiLightStyle = FilePreviewView.FindResource("FilteredRowStyle") as Style;
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Undoes the wiring made in OnLoaded and OnInitialised, so an unloaded page no longer
            // reacts to controller or navigation events.
            CommandBindings.Clear();
            _controller.OnInitialised -= ControllerOnOnInitialised;
            _controller.UiChanged -= _controller_UIChanged;
            _navsvc.Navigating -= NavsvcOnNavigating;
            _navsvc = null;
        }

        private void NavsvcOnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Back navigation is cancelled outright; any other navigation away ends the page and
            // disposes the controller.
            if (e.NavigationMode == NavigationMode.Back)
            {
                e.Cancel = true;
                return;
            }
            // Cleanup GUI
            FilePreviewView.CancelEdit();
            FilePreviewView.CancelEdit();
            _controller.Dispose();
        }

        // Apply styles as a function of if column is filtered
        public void ReStyleColumns()
        {
            // Stays null when no implicit header style exists, so unfiltered headers then fall
            // back to the grid's default look.
            Style globalheaderstyle = null;

            var headerResource = FilePreviewView.FindResource(typeof (DataGridColumnHeader));

            if (headerResource != null && headerResource.GetType() == typeof (Style))
            {
                globalheaderstyle = (Style) headerResource;
            }

            // Grid column i is treated as controller column i, the same index
            // FilterCommand_Executed passes to StartEditFilter.
            for (var i = 0; i < FilePreviewView.Columns.Count(); i++)
            {
                if (_controller.IsColumnFiltered(i))
                {
                    // Force redraw header text block
                    FilePreviewView.Columns[i].Header = FilePreviewView.Columns[i].Header;
                    FilePreviewView.Columns[i].HeaderStyle = hiLightStyle;
                }
                else
                {
                    FilePreviewView.Columns[i].HeaderStyle = globalheaderstyle;
                }
            }
        }

        /// <summary>
        /// Rebuilds grid columns from the controller's column list and the session's RDF field
        /// mapping, then reapplies filter styling. Headers start as 1-based numbers, mapped field
        /// names replace them, and with UseFileHeader each gets a second line from the column list.
        /// Example: three columns, one mapping with FieldNumber 2 named AGE, and column values A,
        /// B, C give headers 1, AGE, 3 with second lines (A), (B), (C).
        /// </summary>
        public void RegenerateRdfTable()
        {
            var columns = _controller.GetColumns();
            if (columns != null)
            {
                // Columns are recreated only when the count differs, otherwise only headers are
                // reset; each new column binds to Columns[i] on its row item.
                if (FilePreviewView.Columns.Count() != columns.Count())
                {
                    FilePreviewView.Columns.Clear();
                    for (var i = 0; i < columns.Count(); i++)
                    {
                        FilePreviewView.Columns.Add(new DataGridTextColumn
                        {
                            Header = new ViewerMultiLineHeader((i + 1).ToString("D"), string.Empty),
                            Binding = new Binding(string.Format("Columns[{0}]", i))
                        });
                    }
                }
                else
                {
                    for (var i = 0; i < FilePreviewView.Columns.Count(); i++)
                    {
                        FilePreviewView.Columns[i].Header = new ViewerMultiLineHeader((i + 1).ToString("D"),
                            string.Empty);
                    }
                }
                foreach (var rdfFieldDefinition in _model.Session.RdfFieldMapping)
                {
                    // FieldNumber is 1-based; a number of 0 or beyond the last column is skipped,
                    // so a mapping wider than the file causes no exception.
                    var colnumber = rdfFieldDefinition.FieldNumber - 1;

                    if (colnumber >= 0 && colnumber < FilePreviewView.Columns.Count)
                    {
                        FilePreviewView.Columns[rdfFieldDefinition.FieldNumber - 1].Header =
                            new ViewerMultiLineHeader(rdfFieldDefinition.FieldName,
                                string.Empty);
                    }
                }
                if (_model.Session.UseFileHeader)
                {
                    for (int i = 0; i < columns.Count(); i++)
                    {
                        ((ViewerMultiLineHeader) FilePreviewView.Columns[i].Header).AltLine = "(" + columns[i] + ")";
                    }
                }
            }
            // Also runs when the controller returned no columns, so the update flag is cleared on
            // that path too and a later UiChanged can queue a rebuild.
            ReStyleColumns();
            _isUpdating = false;
        }

        /// <summary>
        /// The dialog starts in the folder of the first input history entry, or in the user's
        /// documents folder when there is no history.
        /// </summary>
        private void BtnDataOpen(object sender, RoutedEventArgs e)
        {
            FileDialog ofd = new OpenFileDialog
            {
                Title = Strings.Viewer_OpenFile_Title,
                Filter = Strings.Filter_CsvAll,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            if (Settings.Default.Input_History != null)
            {
                if (Settings.Default.Input_History.Count != 0)
                {
                    ofd.InitialDirectory = Path.GetDirectoryName(Settings.Default.Input_History[0]);
                }
            }
            try
            {
                if (ofd.ShowDialog() == true)
                {
                    // Loading is handed to the controller; its exceptions land in the catch blocks
                    // below.
                    _controller.SetDataFile(ofd.FileName);
                }
            }
            catch (Exception ex) when (!string.IsNullOrEmpty(ofd.FileName))
            {
                // A file was picked, so the dialog worked and loading the file failed
                MessageBox.Show(ex.Message, "Unable to load file", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception)
            {
                // Retry on the system default location if the last used folder could not be opened
                ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (ofd.ShowDialog() == true)
                {
                    _controller.SetDataFile(ofd.FileName);
                }
            }
        }

        #region Commands

        private void OpenInSingleSpell_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A single-spell view needs a selected database and at least one RDF field mapping;
            // otherwise the command is disabled.
            e.CanExecute = _model.Session.CurrentDatabase != null && _model.Session.RdfFieldMapping != null &&
                           _model.Session.RdfFieldMapping.Any();
        }

        private void OpenInSingleSpell_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is either the row's context menu or, from a double-click, the row
            // itself; the row's DataContext is the line to open.
            var element = GetTreeItemFromCommand(e.Parameter) as DataGridRow;
            if (element != null)
            {
                _controller.LaunchSingleSpell(element.DataContext as InputFileLineVM);
            }
        }

        private void btn_nav_first(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.First);
        }

        private void btn_nav_back(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Back);
        }

        private void btn_nav_next(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Next);
        }

        private void btn_nav_last(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Last);
        }

        private void ViewerClick_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ctrl-click opens the log; a plain click does nothing.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                _controller.OpenLog();
            }
        }

        private void UIElement_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and losing focus both commit a typed lines-per-page value through the same
            // navigation call.
            if (e.Key == Key.Return)
            {
                _controller.Navigate(PageNavigationOperation.UpdateLinesPerPage);
            }
        }


        private void UIElement_OnLostFocus(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.UpdateLinesPerPage);
        }

        #endregion

        #region Row Filtration

        /// <summary>
        ///     Context menus bind to the menu, not to the direct object.
        ///     So we need to fish out the header of interest.
        /// </summary>
        /// <param name="commandParamater"></param>
        /// <returns></returns>
        private FrameworkElement GetTreeItemFromCommand(object commandParamater)
        {
            // A context menu's placement target is the header or row it was opened on; a parameter
            // that is already an element is returned as is, anything else gives null.
            var contextmenu = commandParamater as ContextMenu;
            if (contextmenu != null)
            {
                var parent = contextmenu.PlacementTarget as FrameworkElement;
                if (parent != null)
                {
                    return parent;
                }
            }
            if (commandParamater is FrameworkElement)
            {
                return commandParamater as FrameworkElement;
            }
            return null;
        }

        private void FilterBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter applies the filter as the apply command would; the null args are never
                // read by ApplyFilter_OnExecuted, while Escape closes the popup without applying.
                ApplyFilter_OnExecuted(sender, null);
            }
            if (e.Key == Key.Escape)
            {
                FilterDialog.IsOpen = false;
            }
        }

        private void FilterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var element = GetTreeItemFromCommand(e.Parameter) as DataGridColumnHeader;
            if (element != null)
            {
                // The header is matched to its column by reference to find the index the
                // controller uses.
                for (var i = 0; i < FilePreviewView.Columns.Count; i++)
                {
                    if (element.Column == FilePreviewView.Columns[i])
                    {
                        // StartEditFilter selects the column before the popup opens, and
                        // EndEditFilter completes the edit when the filter is applied; selecting
                        // all lets typing replace the current text.
                        _controller.StartEditFilter(i);
                        FilterDialog.PlacementTarget = element;
                        FilterDialog.Placement = PlacementMode.Bottom;
                        FilterDialog.IsOpen = true;
                        FilterTextBox.Focus();
                        FilterTextBox.SelectAll();

                        break;
                    }
                }
            }
        }

        private void RemoveFilterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var element = GetTreeItemFromCommand(e.Parameter) as DataGridColumnHeader;
            if (element != null)
            {
                for (var i = 0; i < FilePreviewView.Columns.Count; i++)
                {
                    if (element.Column == FilePreviewView.Columns[i])
                    {
                        // Removal reuses the edit path: select the column, clear the input after
                        // StartEditFilter so whatever it set is overwritten, then apply to commit
                        // an empty filter.
                        _controller.StartEditFilter(i);
                        _model.FilterInput = null;
                        ApplyFilter_OnExecuted(sender, e);
                        break;
                    }
                }
            }
        }

        private void RemoveAllFilterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _controller.ClearFilters();
        }

        private void RemoveAllFilterCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only while the session holds at least one filter to restore.
            e.CanExecute = _model.Session.RestoreFilters != null && _model.Session.RestoreFilters.Any();
            e.Handled = true;
        }

        private void IsFilterPresentOnColumn(object sender, CanExecuteRoutedEventArgs e)
        {
            var element = GetTreeItemFromCommand(e.Parameter) as DataGridColumnHeader;
            if (element != null)
            {
                // If no column matches, CanExecute keeps its default of false and the event is
                // left unhandled.
                for (var i = 0; i < FilePreviewView.Columns.Count; i++)
                {
                    if (element.Column == FilePreviewView.Columns[i])
                    {
                        e.CanExecute = _controller.IsColumnFiltered(i);
                        e.Handled = true;
                    }
                }
            }
        }

        private void ApplyFilter_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The popup closes first, then EndEditFilter commits the typed filter for the column
            // chosen in StartEditFilter.
            FilterDialog.IsOpen = false;
            _controller.EndEditFilter();
        }

        #endregion

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _controller.Close();
        }

        private void Row_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click raises the single-spell command with the row as parameter, so it takes
            // the same Executed path as the context menu.
            OpenInSingleSpellCommand.Execute(sender, null);
        }

        private void ClearDatabase_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing the database also disables OpenInSingleSpell through its CanExecute check.
            _model.Session.CurrentDatabase = null;
        }
    }
}
