/*
 * Runs one viewer session: it reads an input data file through an InputDataFileViewer, pages its
 * lines into the model's SampleLines, and keeps column filters, header use and the field mapping
 * for the chosen database in step with the session. Initialise restores file history, builds the
 * database list and resolves the saved database and file against it. Only then does it subscribe
 * to session changes, so later changes to database, data file or header use are routed into
 * DatabaseChanged, DataFileChanged or a header reload. UiChanged is raised after these changes so
 * the view can redraw. Dispose removes the subscriptions and saves settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using GrouperCSharpAPI;
using ViewerGUI.Properties;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using SharedGUIResources.Viewmodels.Pagination;
using ViewerGUI.Viewmodels;

namespace ViewerGUI.Controller
{
    public class ViewerFunctionControler : IDisposable
	{
        public event UIRefreshHandler UiChanged;
	    public event InitialisedEventHandler OnInitialised;
        /// <summary>
        /// Shared view model; its IsLoading flag also works as a guard that drops navigation and
        /// filter requests while a page is loading.
        /// </summary>
        private readonly ViewerVM _model;
	    private readonly PluginManager _pluginManager;

	    private readonly Dictionary<string, Schema> _pluginSchema;
	    private readonly RdfMapping _rdfMapping;
	    private readonly IProcessesManager _processesManager;
	    /// <summary>
	    /// Holds the current file, its column filters and the header setting; all counting, paging
	    /// and filtering goes through it.
	    /// </summary>
	    private readonly InputDataFileViewer _reader;

	    public ViewerFunctionControler(IProcessesManager processesManager, ViewerVM model, PluginManager pluginManager, 
            Dictionary<string, Schema> pluginSchema, RdfMapping rdfMapping)
	    {
			// Settting up reader and Model
	        _reader = new InputDataFileViewer();
			_model = model;
			_processesManager = processesManager;
	        _pluginManager = pluginManager;
	        _rdfMapping = rdfMapping;
	        _pluginSchema = pluginSchema;
            _reader.UseHeaders(model.Session.UseFileHeader);
	    }

	    public void Initialise()
	    {
            // Adding the previous input configs
	        if (Settings.Default.Input_History != null)
	        {
	            // Saved history paths become FileVMs so the restored current file can be matched
	            // against them below.
	            foreach (var f in Settings.Default.Input_History)
	            {
	                _model.InputFileHistory.Add(new FileVM(f));
	            }
	        }

            // Settting up the databases and setting back default database and file
            _model.Databases = PluginManagerToDatabaseVMConverter.Convert(_pluginManager, _pluginSchema);
	        SetHeadersFromFile(_model.Session.UseFileHeader);

	        if (_model.Session.CurrentDatabase != null)
	        {
	            // Swaps the saved database for the instance in the freshly built list with the
	            // same plugin and algorithm, so the selection is a list item; it becomes null if
	            // none matches.
	            _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(
	                t => t.Plugin == _model.Session.CurrentDatabase.Plugin &&
	                     t.Algorithm == _model.Session.CurrentDatabase.Algorithm);
	        }

	        if (_model.Session.CurrentDataFile != null)
	        {
                // We need to recreate the fileVM as the was set before we loaded history and this search for the main view hangs if we don't
                _model.Session.CurrentDataFile = _model.InputFileHistory.AddOrRetrieve(new FileVmComparer(), _model.Session.CurrentDataFile);
                 // Called directly because the property-changed handler is not attached yet; this
                 // loads the first page of the restored file.
                 DataFileChanged(_model.Session.CurrentDataFile);
	        }

            // After setting defaults, attach the event handler for changes
	        _model.Session.PropertyChanged += SessionOnPropertyChanged;
            _model.Session.RdfFieldMapping.CollectionChanged += RdfFieldMappingOnCollectionChanged;

	        if (OnInitialised != null)
	        {
	            OnInitialised(this);
	        }
	    }

	    /// <summary>
	    /// Dispatches on the property name; only the three properties below cause work.
	    /// </summary>
	    private void SessionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
	    {
	        if (propertyChangedEventArgs.PropertyName == "CurrentDatabase")
	        {
	            DatabaseChanged(_model.Session.CurrentDatabase);
	        }

	        if (propertyChangedEventArgs.PropertyName == "CurrentDataFile")
	        {
	            DataFileChanged(_model.Session.CurrentDataFile);
	        }

	        if (propertyChangedEventArgs.PropertyName == "UseFileHeader")
	        {
	            // The header choice is persisted, then the record count and current page are
	            // reloaded because the reader's header setting changes what it counts and returns.
	            Settings.Default.UseHeader = _model.Session.UseFileHeader;
	            SetHeadersFromFile(_model.Session.UseFileHeader);
	            LoadPageData();
	        }
	    }

	    /// <summary>
	    /// Rebuilds the field mapping for the selected database, numbering fields from 1 in order
	    /// and skipping null and rdfIgnore entries. An array field expands to defaultSize entries,
	    /// named through its format with the 1-based index. Example: plain A, array B of size 2,
	    /// plain C gives A=1, B entries 2 and 3, C=4. LaunchSingleSpell later uses these numbers as
	    /// 1-based column positions.
	    /// </summary>
	    private void DatabaseChanged(DatabaseVM currentDatabase)
	    {
	        // Cleared before the null check, so choosing no database leaves an empty mapping.
	        _model.Session.RdfFieldMapping.Clear();
	        if (currentDatabase == null) return;
	        var fields = _rdfMapping.GetFields(currentDatabase.Plugin, currentDatabase.Algorithm);
	        var i = 0;

	        foreach (var f in fields)
	        {
	            if (f == null) continue;
	            if (f.rdfIgnore) continue;

	            if (f.array != null)
	            {
	                for (var j = 0; j < f.array.defaultSize; j++)
	                {
	                    _model.Session.RdfFieldMapping.Add(new RdfFieldDefinition
	                    {
	                        FieldName = String.Format(f.format, f.name, j + 1),
	                        FieldNumber = ++i
	                    });
	                }
	            }
	            else
	            {
	                _model.Session.RdfFieldMapping.Add(new RdfFieldDefinition
	                {
	                    FieldName = f.name,
	                    FieldNumber = ++i
	                });
	            }
	        }

            if (UiChanged != null)
            {
                UiChanged(this);

            }
        }

	    /// <summary>
	    /// Only a Reset (as raised by Clear) triggers a redraw here; single adds do not, and
	    /// DatabaseChanged raises UiChanged itself after adding.
	    /// </summary>
	    private void RdfFieldMappingOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
	    {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    if (UiChanged != null)
                    {
                        UiChanged(this);

                    }
                    break;
            }
	    }

	    /// <summary>
	    /// Sample lines are cleared first, so a null file leaves an empty view.
	    /// </summary>
	    private void DataFileChanged(FileVM value)
	    {
			_model.SampleLines.Clear();
	        if (value == null) return;
			_model.Session.Log.Add(Log.GenerateLogString($"{Strings.Log_ChangedDatafile} {value.FilePath}"));

			try
			{
				// RestoreFilters carries filters saved for this session; SetDataFile sets it to
				// null, so a newly chosen file opens unfiltered.
				if (_reader.SetFile(value.FilePath, false, _model.Session.RestoreFilters))
				{
				    // Setting the correct states for the selected file
					_model.Pagination.Navigate(PageNavigationOperation.First);
					_model.Pagination.TotalRecords = _reader.LineCount();
					_model.Pagination.PageSize = 100;

				}
				else
				{
					MessageBox.Show("Unable to load file");
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to load file");
			}

	        if (_model.Session.CurrentDatabase == null)
	        {
                SetHeadersFromFile(_model.Session.UseFileHeader);
	        }


            LoadPageData();

            if (UiChanged != null)
            {
                UiChanged(this);

            }
	    }

	    /// <summary>
	    /// Records the path in the persisted history, then sets CurrentDataFile, reusing an
	    /// existing history entry that FileVmComparer treats as equal; the session's
	    /// property-changed handler then loads the file.
	    /// </summary>
	    public void SetDataFile(string value)
	    {
            if (Settings.Default.Input_History == null) Settings.Default.Input_History = new StringCollection();
            FileHistory.AddOrUpdateHistory(Settings.Default.Input_History, value);

	        _model.Session.RestoreFilters = null;
	        _model.Session.CurrentDataFile = _model.InputFileHistory.AddOrRetrieve(new FileVmComparer(), new FileVM(value));
			
		}

        /// <summary>
        /// The reader always gets the header setting, but the total is only recounted when a file
        /// is loaded.
        /// </summary>
        private void SetHeadersFromFile(bool useHeaders)
        {
            _reader.UseHeaders(useHeaders);
	        if (_model.Session.CurrentDataFile == null) return;
			_model.Pagination.TotalRecords = _reader.LineCount();

            if (UiChanged != null)
            {
                UiChanged(this);

            }
        }

	    /// <summary>
	    /// Ignored while a load is running. The work runs synchronously on the UI dispatcher at
	    /// Background priority, and LoadPageData clears IsLoading when done.
	    /// </summary>
	    public void Navigate(PageNavigationOperation operation)
	    {
	        if (_model.IsLoading) return;
	        _model.IsLoading = true;
	        Application.Current.Dispatcher.Invoke(() =>
	        {
	            if (_model.Session.CurrentDataFile == null) return;
	            _model.Pagination.Navigate(operation);
	            LoadPageData();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Reads PageSize lines after skipping the records before the current page. SampleLines is
        /// replaced only when FillBuffer reports success; an exception leaves a single row holding
        /// the error message. IsLoading is cleared on both paths.
        /// </summary>
        private void LoadPageData()
        {
            try
            {
                _model.IsLoading = true;

                List<InputFileLineVM> loadGroupData;
                if (_reader.FillBuffer(out loadGroupData, _model.Pagination.PageSize,
                    _model.Pagination.GetLogicalRecordsToSkip()))
                {
                    _model.SampleLines.Clear();
                    loadGroupData.ForEach(t =>
                    {
                        _model.SampleLines.Add(t);
                    });
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error opening input file", "Warning");
                _model.SampleLines.Clear();
                _model.SampleLines.Add(new InputFileLineVM
                {
                    Columns = new [] {"Error loading file", e.Message}
                });
            }
            _model.IsLoading = false;
        }

        public void OpenLog()
		{
			// Writes the session log to a temporary file and opens it in Notepad; a null name
			// means the file could not be written.
			var logName = Log.OutputLogToTempFile(_model.Session.Log);
			if (logName == null)
			{
				MessageBox.Show("Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			Process.Start("notepad.exe", logName);
		}

	    /// <summary>
	    /// Sends one row to a new process, and does nothing without a row, a database or a
	    /// non-empty field mapping.
	    /// </summary>
	    public void LaunchSingleSpell(InputFileLineVM line)
	    {
	        if (line == null) return;
            if (_model.Session.CurrentDatabase == null) return;
	        if (_model.Session.RdfFieldMapping == null || !_model.Session.RdfFieldMapping.Any()) return;

	        var fields = new List<string>();
	        var values = new List<string>();

	        foreach (var field in _model.Session.RdfFieldMapping)
	        {
	            // FieldNumber is 1-based; mapped fields past the end of this row are dropped
	            // together with their names. Example: a 3-column row with fields numbered 1 to 4
	            // sends fields 1 to 3 only.
	            if (field.FieldNumber - 1 >= line.Columns.Length) continue;
	            fields.Add(field.FieldName);
	            values.Add(line.Columns[field.FieldNumber - 1]);
	        }

	        var data = new Dictionary<string, string>();
	        data.Add("Rdf", _model.Session.CurrentDatabase.Algorithm);
	        // Field names are joined by commas without quotes.
	        data.Add("Fields", String.Join(",", fields));
	        // Each value is quoted, so a column value holding a comma stays one value when split
	        // with CsvReader.SplitText (the reader already took the quotes out of the columns).
	        data.Add("Values", String.Join(",", values.Select(t => "\"" + t + "\"")));

	        _processesManager.CreateNewProcess(Strings.Single_Process_Name, data);
	    }

	    /// <summary>
	    /// Records which column is being edited and prefills the input with that column's current
	    /// pattern, or empty.
	    /// </summary>
	    public void StartEditFilter(int i)
	    {
	        _model.FilterColumn = i;
	        var filter = _reader.GetFilter().FirstOrDefault(t => t.ColumnIndex == i);
	        _model.FilterInput = filter != null ? filter.ToMatch : "";
	    }

	    /// <summary>
	    /// Queued with InvokeAsync, so it returns before the filter is applied. Empty input removes
	    /// the column's filter, while other input adds or replaces it as a wildcard pattern.
	    /// </summary>
	    public void EndEditFilter()
	    {
	        if (_model.IsLoading)
	        {
	            return;
	        }
	        _model.IsLoading = true;
	        Application.Current.Dispatcher.InvokeAsync(() =>
	        {
	            if (string.IsNullOrEmpty(_model.FilterInput))
	            {
                    //Remove the filter if set
                    var filter = _reader.GetFilter().FirstOrDefault(t => t.ColumnIndex == _model.FilterColumn);
                    if (filter != null)
                        _reader.RemoveColumnFilter(filter);
                }
                else if (_model.FilterInput != null)
	            {
                    _reader.AddOrUpdateColumnFilter(new InputDataFileViewer.ColumnFilter
                    {
                        ColumnIndex = _model.FilterColumn,
                        ToMatch = _model.FilterInput,
                        FilterRegex = new Regex(WildcardToRegex(_model.FilterInput))
                    });
                }

                // Any filter change returns to page 1, recounts matching lines and snapshots the
                // filters into RestoreFilters so reopening the file restores them.
                _model.Pagination.CurrentPage = 1;
                _model.Pagination.TotalRecords = _reader.LineCount();
                _model.Session.RestoreFilters = _reader.GetFilter().ToList();
                LoadPageData();
                UiChanged(this);

                _model.IsLoading = false;
            }, DispatcherPriority.Background);
        }

	    /// <summary>
	    /// Escapes the pattern, then turns the escaped * and ? back into .* and . and anchors both
	    /// ends, so the whole cell must match, case-sensitively. Example: "AB*1?" becomes
	    /// "^AB.*1.$", which matches "ABC1X".
	    /// </summary>
	    public static string WildcardToRegex(string pattern)
	    {
	        return "^" + Regex.Escape(pattern).
				Replace("\\*", ".*").
				Replace("\\?", ".") + "$";
	    }

	    /// <summary>
	    /// Runs the same refresh as EndEditFilter, but synchronously, and clears every filter and
	    /// the saved snapshot.
	    /// </summary>
	    internal void ClearFilters()
	    {
	        _reader.ClearFilter();
			_model.Pagination.CurrentPage = 1;
			_model.Pagination.TotalRecords = _reader.LineCount();
			_model.Session.RestoreFilters = null;
			LoadPageData();
			UiChanged(this);
			_model.IsLoading = false;
        }

	    public bool IsColumnFiltered(int filterColumn)
	    {
	        return _reader.GetFilter().Any(t => t.ColumnIndex == filterColumn);
	    }

	    /// <summary>
	    /// Returns an empty string when the column has no filter or an empty pattern.
	    /// </summary>
	    public string GetFilterText(int i)
	    {
	        var result = _reader.GetFilter().FirstOrDefault(t => t.ColumnIndex == i);
	        if (result == null || string.IsNullOrEmpty(result.ToMatch))
	            return string.Empty;

	        return result.ToMatch;
	    }

	    public IList<string> GetColumns()
	    {
	        return _reader.GetHeader();
	    }

	    /// <summary>
	    /// Closing is delegated to the processes manager for this session, which decides the
	    /// result.
	    /// </summary>
	    public bool Close()
	    {
	        return _processesManager.CloseForProcess(_model.Session);
		}

	    public void Dispose()
        {
            // Removes the subscriptions made in Initialise, then saves settings, including header
            // choice and file history.
            _model.Session.PropertyChanged -= SessionOnPropertyChanged;
            _model.Session.RdfFieldMapping.CollectionChanged -= RdfFieldMappingOnCollectionChanged;
            Settings.Default.Save();
        }
    }
}
