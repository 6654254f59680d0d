/*
 * Holds the editable state of one spell, a list of episode view models that each carry input and
 * output fields, and sends it to a grouping plugin whenever a value changes. The constructor only
 * stores its collaborators; Initialised must run next to attach the property and collection
 * handlers. Those handlers feed three paths: edits go into the undo history, description lookups
 * fill in text, and Value changes queue a deferred UpdateGroup. UpdateGroup either writes a
 * locally built error reply or the plugin's JSON result back into the output fields and error
 * flags. Switching database or RDF file rebuilds the field lists from the schema and the RDF
 * mapping. Export, ExportHtml and Dispose read or release the same session state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using GrouperAutocomplete;
using GrouperCSharpAPI;
using GrouperDescriptions;
using GrouperRdfMappings;
using GrouperRdfMappings.PluginLoader;
using GrouperSchemaReader;
using GrouperSchemaReader.Models;
using GrouperSchemaReader.SpellEpisode;
using Schema = GrouperSchemaReader.SpellEpisode.Schema;
using Newtonsoft.Json.Linq;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Services;
using SingleSpellGUI.Viewmodels;

namespace SingleSpellGUI.Controllers
{
    public class SingleSpellControler : IDisposable
    {
        /// <summary>
        /// Schemas keyed by plugin name; each one's Algorithms is indexed by algorithm name to
        /// reach the input and output field definitions used when fields are built or copied.
        /// </summary>
        private readonly Dictionary<string, Schema> _pluginSchema;
        private readonly DescriptionManager _descriptionManager;
        private readonly AutoCompleteManager _autoCompleteManager;
        /// <summary>
        /// The shared session view model; every method reads and writes its Session, and handlers
        /// are attached to the fields inside it.
        /// </summary>
        private readonly SingleSpellVM _model;
        private readonly PluginManager _database;
        private readonly RdfMapping _mapping;
        private readonly UndoHistory _undoHistory;
        private readonly IProcessesManager _processManager;
        private bool _disposed;
        /// <summary>
        /// Set while an UpdateGroup call is queued on the dispatcher, so a burst of Value changes
        /// results in one grouping run instead of one per keystroke.
        /// </summary>
        private bool _updateGroupPending;

        /// <summary>
        /// Only stores references and creates the undo history, with Undo_Callback handling episode
        /// add and remove entries. No events are attached here, so nothing reacts to edits until
        /// Initialised has been called.
        /// </summary>
        public SingleSpellControler(SingleSpellVM model, PluginManager database, RdfMapping mapping, DescriptionManager descriptionManager, AutoCompleteManager autoCompleteManager, Dictionary<string, Schema> schema, IProcessesManager processManager )
        {
            _processManager = processManager;
            _model = model;
            _database = database;
            _descriptionManager = descriptionManager;
            _autoCompleteManager = autoCompleteManager;
            _pluginSchema = schema;
            _mapping = mapping;
            _undoHistory = new UndoHistory(Undo_Callback, 5);
        }

        /// <summary>
        /// A finalizer run only marks the object disposed; handlers are detached and settings are
        /// saved only through Dispose().
        /// </summary>
        ~SingleSpellControler()
        {
            Dispose(false);
        }

        /// <summary>
        /// Replays episode-level undo entries; property edits recorded through AddPropertyHistory
        /// are not routed here by this code.
        /// </summary>
        private void Undo_Callback(string actionName, object args, bool redo)
        {
            // Undoing a removal is the same as redoing an add, and redoing a removal is the same
            // as undoing one, so the name is swapped and the direction flipped and one branch
            // handles both.
            if (actionName == "RemoveEpisode")
            {
                actionName = "AddEpisode";
                redo = !redo;
            }
            if (actionName == "AddEpisode")
            {
                var episodesArray = args as List<SingleEpisodeVM>;
                if (episodesArray != null)
                {
                    // Redo puts each episode back at its EpisodeOrder position. For orders 1,2,3
                    // and a returning episode with order 2, it is inserted at index 1, and the
                    // episodes after it are renumbered to 3 and 4.
                    if (redo)
                    {
                        foreach (var episode in episodesArray)
                        {
                            var inserted = true;
                            for (var episodeIndex = 0; episodeIndex < _model.Session.SubProcesses.Count; episodeIndex++)
                            {
                                var singleEpisodeVM = (SingleEpisodeVM) _model.Session.SubProcesses[episodeIndex];
                                // The first episode whose order is equal or higher marks the
                                // insertion point. Every later match is then renumbered to its
                                // 1-based position, which closes the gap the earlier removal made.
                                if (singleEpisodeVM.EpisodeOrder >= episode.EpisodeOrder)
                                {
                                    if (inserted)
                                    {
                                        _model.Session.SubProcesses.Insert(episodeIndex, episode);
                                        inserted = false;
                                    }
                                    else
                                    {
                                        singleEpisodeVM.EpisodeOrder = episodeIndex + 1;
                                    }
                                }
                            }
                            // No existing episode had an equal or higher order, so the returning
                            // episode goes at the end.
                            if (inserted)
                            {
                                _model.Session.SubProcesses.Add(episode);
                            }
                        }
                    }
                    else
                    {
                        // Undoing an add only removes the same instances that were recorded,
                        // matched by reference through Remove.
                        foreach (var singleEpisodeVM in episodesArray)
                        {
                            _model.Session.SubProcesses.Remove(singleEpisodeVM);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches every handler that Initialised, DatabaseChanged and the collection handler
        /// attached, so the view models no longer hold callbacks into this controller. After that
        /// the settings are saved, which keeps the last plugin, algorithm and RDF history.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                foreach (var subProcess in _model.Session.SubProcesses)
                {
                    var episode = (SingleEpisodeVM)subProcess;
                    foreach (var field in episode.InputFields)
                    {
                        field.PropertyChanged -= DescriptionPropertyChanged;
                        field.PropertyChanged -= InputOnPropertyChanged;
                        field.PropertyValueChanged -= Input_PropertyValueChanged;
                    }
                    foreach (var field in episode.OutputEpisodeFields)
                    {
                        field.PropertyChanged -= DescriptionPropertyChanged;
                    }
                }
                foreach (var field in _model.Session.OutputSpellFields)
                {
                    field.PropertyChanged -= DescriptionPropertyChanged;
                }
                _model.Session.PropertyChanged -= SessionOnPropertyChanged;
                foreach (var count in _model.Session.RdfFieldCounts)
                {
                    count.PropertyChanged -= RdfCount_PropertyChanged;
                }
                _model.Session.SubProcesses.CollectionChanged -= SubProcessesOnCollectionChanged;
                _undoHistory.Dispose();
                Properties.Settings.Default.Save();
            }

            _disposed = true;
        }

        /// <summary>
        /// Every edit to an input field becomes a property entry with its old and new value, which
        /// Undo and Redo on the history replay.
        /// </summary>
        private void Input_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            _undoHistory.AddPropertyHistory(sender, e.PropertyName, e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Only Add and Remove are handled. A Reset, such as the one SubProcesses.Clear raises in
        /// DatabaseChanged, detaches nothing and records no history.
        /// </summary>
        private void SubProcessesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            switch (notifyCollectionChangedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        // Handlers are attached only when the sender is the session's own episode
                        // collection type, and every added episode, including one put back by
                        // undo, gets the same wiring as in Initialised.
                        if (sender is TrulyObservableCollection<BaseSubProcessVM>)
                        {
                            foreach (var newItem in notifyCollectionChangedEventArgs.NewItems)
                            {
                                var episode = newItem as SingleEpisodeVM;
                                if (episode != null)
                                {
                                    foreach (var field in episode.InputFields)
                                    {
                                        field.PropertyChanged += DescriptionPropertyChanged;
                                        field.PropertyChanged += InputOnPropertyChanged;
                                        field.PropertyValueChanged += Input_PropertyValueChanged;
                                    }
                                    foreach (var field in episode.OutputEpisodeFields)
                                    {
                                        // Output episode fields are given a plain "{0}" array
                                        // format, which applies the field name alone whenever
                                        // ArrayFormat is used to build a name.
                                        field.ArrayFormat = "{0}";
                                        field.PropertyChanged += DescriptionPropertyChanged;
                                    }
                                }
                            }
                            // The whole batch of new episodes is stored as one entry, which
                            // Undo_Callback replays as "AddEpisode".
                            _undoHistory.AddActionHistory("AddEpisode", notifyCollectionChangedEventArgs.NewItems.Cast<SingleEpisodeVM>().ToList());
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                        // The handlers come off, so an undone removal that adds the episode again
                        // attaches them once.
                        foreach (var episode in notifyCollectionChangedEventArgs.OldItems.Cast<SingleEpisodeVM>())
                        {
                            foreach (var field in episode.InputFields)
                            {
                                field.PropertyChanged -= DescriptionPropertyChanged;
                                field.PropertyChanged -= InputOnPropertyChanged;
                                field.PropertyValueChanged -= Input_PropertyValueChanged;
                            }
                            foreach (var field in episode.OutputEpisodeFields)
                            {
                                field.PropertyChanged -= DescriptionPropertyChanged;
                            }
                        }
                        // Stored under "RemoveEpisode" so Undo_Callback can turn the undo into a
                        // re-insertion by EpisodeOrder.
                        _undoHistory.AddActionHistory("RemoveEpisode", notifyCollectionChangedEventArgs.OldItems.Cast<SingleEpisodeVM>().ToList());
                        break;
            }
        }

        /// <summary>
        /// Resets the current episode's inputs to what they would be on a fresh copy of the
        /// previous episode. All the assignments sit between StartTransaction and EndTransaction in
        /// the undo history.
        /// </summary>
        internal void ClearEpisode()
        {
            SingleEpisodeVM prevEpisodeInfo = null;
            _undoHistory.StartTransaction();
            // EpisodeOrder is 1-based, so the previous episode sits at list index order − 2. For
            // episode 3 that is index 1, which is episode 2. The first episode has no previous
            // one, so no values are carried over.
            if (_model.Session.CurrentEpisode.EpisodeOrder > 1)
            {
                prevEpisodeInfo = (SingleEpisodeVM) _model.Session.SubProcesses[_model.Session.CurrentEpisode.EpisodeOrder - 2];
            }
            foreach (var field in _model.Session.CurrentEpisode.InputFields)
            {
                GrouperFieldDefinition fieldDefinitionFromSchema;
                if (field.Section == FieldOwner.Episode)
                {
                    fieldDefinitionFromSchema = _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm].InputEpisodeFields.FirstOrDefault(t => t.Name == field.FieldName);
                }
                else
                {
                    fieldDefinitionFromSchema = _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm].InputSpellFields.FirstOrDefault(t => t.Name == field.FieldName);
                }
                // Array fields are matched on both name and Index, so each element copies from the
                // same slot in the previous episode.
                var prevValue = prevEpisodeInfo != null ? prevEpisodeInfo.InputFields.FirstOrDefault(t => t.FieldName == field.FieldName && t.Index == field.Index) : null;
                // A field with no schema definition comes from the mapping's extra fields or from
                // an unmapped RDF column. It keeps the previous episode's value only when marked
                // ForceCopy and is otherwise blanked.
                if (fieldDefinitionFromSchema == null)
                {
                    if (prevValue != null && prevValue.ForceCopy )
                    {
                        field.Value = prevValue.Value;
                    }
                    else
                    {
                        field.Value = "";
                    }
                }
                else
                {
                    // The episode Id is set to the episode's own position, not to a copied or
                    // default value.
                    if (field.FieldName=="Id" && field.Section == FieldOwner.Episode)
                    {
                        field.Value = _model.Session.CurrentEpisode.EpisodeOrder.ToString();
                    }else
                    if (prevValue != null && fieldDefinitionFromSchema.PersistOnCopy && 
                        (fieldDefinitionFromSchema.PersistOnCopyLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || prevValue.Index < fieldDefinitionFromSchema.PersistOnCopyLimit))
                    {
                        // Persist-on-copy carries the value over. With a limit of 2, only array
                        // indexes 0 and 1 copy; higher indexes fall through to the increment or
                        // default rules below.
                        field.Value = prevValue.Value;
                    }
                    else if (prevValue != null && fieldDefinitionFromSchema.IncrementOnCopy)
                    {
                        // Incremented fields expect "yyyyMMdd" text for dates and an integer
                        // otherwise. When parsing fails no branch assigns a value, so the field
                        // keeps the text it already had.
                        if (fieldDefinitionFromSchema.IsDate)
                        {
                            DateTime dateTime;
                            if (DateTime.TryParseExact(prevValue.Value, "yyyyMMdd",null, DateTimeStyles.None, out dateTime))
                            {
                                field.Value = dateTime.AddDays(1.0).ToString("yyyyMMdd");
                            }
                        }
                        else
                        {
                            int i;
                            if (int.TryParse(prevValue.Value, out i))
                            {
                                // The previous value plus one, so "41" in the previous episode
                                // becomes "42" here.
                                field.Value = (++i).ToString("D");
                            }
                        }
                    }
                    else
                    {
                        // Every other schema field goes back to the schema default.
                        field.Value = fieldDefinitionFromSchema.DefaultValue;
                    }
                }
            }
            _undoHistory.EndTransaction();
        }

        /// <summary>
        /// Must be called once, after construction and before the user edits anything. It lines up
        /// the restored session with fresh lookup lists and then attaches all handlers.
        /// </summary>
        public void Initialised()
        {
            // The restored CurrentEpisode is replaced by the episode whose EpisodeOrder equals the
            // 1-based CurrentEpisodeIndex, if the two disagree.
            if (_model.Session.CurrentEpisode != null && _model.Session.CurrentEpisode.EpisodeOrder != _model.Session.CurrentEpisodeIndex)
            {
                foreach (var subProcess in _model.Session.SubProcesses)
                {
                    var episode = (SingleEpisodeVM)subProcess;
                    if (episode.EpisodeOrder == _model.Session.CurrentEpisodeIndex)
                    {
                        _model.Session.CurrentEpisode = episode;
                        break;
                    }
                }
            }
            if (Properties.Settings.Default.RDF_History != null)
            {
                // Rebuilds the in-memory RDF history list from the persisted path collection.
                foreach (string rdf in Properties.Settings.Default.RDF_History)
                {
                    _model.RdfFileHistory.Add(new FileVM(rdf));
                }
            }
            _model.Databases = PluginManagerToDatabaseVMConverter.Convert(_database,_pluginSchema);
            if (_model.Session.CurrentRdf != null)
            {
                // The restored RDF is replaced by the entry AddOrRetrieve gives back from the
                // history list using FileVmComparer, so the session and the list refer to the same
                // FileVM.
                _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), _model.Session.CurrentRdf);
            }
            if (_model.Session.CurrentDatabase != null)
            {
                // The restored database is matched by plugin and algorithm against the freshly
                // built list. If no match exists, the session ends up with no database.
                _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(t => t.Plugin == _model.Session.CurrentDatabase.Plugin && t.Algorithm == _model.Session.CurrentDatabase.Algorithm);
            }
            // The session handler is attached only after the assignments above. Those
            // reassignments therefore do not run DatabaseChanged or RdfChanged, which would wipe
            // the restored episodes.
            foreach (var subProcess in _model.Session.SubProcesses)
            {
                var episode = (SingleEpisodeVM) subProcess;
                foreach (var field in episode.InputFields)
                {
                    field.PropertyChanged += DescriptionPropertyChanged;
                    field.PropertyChanged += InputOnPropertyChanged;
                    field.PropertyValueChanged += Input_PropertyValueChanged;
                }
                foreach (var field in episode.OutputEpisodeFields)
                {
                    field.PropertyChanged += DescriptionPropertyChanged;
                }
            }
            foreach (var field in _model.Session.OutputSpellFields)
            {
                field.PropertyChanged += DescriptionPropertyChanged;
            }
            foreach (var rdfFieldCount in _model.Session.RdfFieldCounts)
            {
                rdfFieldCount.PropertyChanged += RdfCount_PropertyChanged;
            }
           
            // From here on, changing CurrentDatabase, CurrentRdf or CurrentEpisodeIndex triggers
            // the rebuild or selection logic in SessionOnPropertyChanged.
            _model.Session.PropertyChanged += SessionOnPropertyChanged;
            _model.Session.SubProcesses.CollectionChanged += SubProcessesOnCollectionChanged;
        }

        /// <summary>
        /// Routes session property changes to the matching rebuild or selection method. The log
        /// line is written after DatabaseChanged has finished.
        /// </summary>
        private void SessionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "CurrentDatabase")
            {
                DatabaseChanged(_model.Session.CurrentDatabase);
                if (_model.Session.CurrentDatabase != null)
                {
                    _model.Session.Log.Add(Log.GenerateLogString(string.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Log_ChangedDatabase, _model.Session.CurrentDatabase.FullDescription)));
                }
            }
            if (propertyChangedEventArgs.PropertyName == "CurrentRdf")
            {
                RdfChanged(_model.Session.CurrentRdf);
            }
            if (propertyChangedEventArgs.PropertyName == "CurrentEpisodeIndex")
            {
                // CurrentEpisodeIndex is 1-based while SelectEpisode takes a list index, so index
                // 1 selects SubProcesses[0].
                SelectEpisode(_model.Session.CurrentEpisodeIndex - 1);
            }
        }

        /// <summary>
        /// Throws away all episodes and fields and builds one new episode from the schema and
        /// mapping of the chosen database. A null database leaves the session empty with a blank
        /// current episode that is not in SubProcesses.
        /// </summary>
        private void DatabaseChanged(DatabaseVM currentDatabase)
        {
            _model.Session.UnsavedChanges = false;
            _model.Session.IsExpanded = false;
            _model.Session.SubProcesses.Clear();
            _model.Session.MaxEpisodes = 0;
            _model.Session.TotalEpisodes = 1;
            _model.Session.CurrentEpisode = new SingleEpisodeVM(_model.Session) { Name = SharedGUIResources.Resources.Localisation.Strings.Single_Episode, EpisodeOrder = 1 };
            _model.Session.InputSpellFields.Clear();
            _model.Session.RdfFieldCounts.Clear();
            _model.Session.OutputSpellFields.Clear();
            _model.Session.OutputPaymentFields.Clear();
            _model.Session.ShowSpell = false;
            _model.Session.ShowTariff = false;
            _model.Session.EpisodeOutputFieldTitle = null;
            // The history is cleared before rebuilding, because entries that point at the old
            // episodes could not be replayed against the new ones.
            _undoHistory.Clear();

            if (currentDatabase == null)
            {
                return;
            }

            // Without an RDF the default entry is selected. When a custom RDF's column names are
            // not valid for this algorithm, the default replaces it. If the session raises the
            // change, RdfChanged clears CurrentRdfFields in both cases.
            if (_model.Session.CurrentRdf == null)
            {
                _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory,new FileVmComparer(), new FileVM { FilePath = SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName, FriendlyName = SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName });
            }
            else if (_model.Session.CurrentRdf.FilePath != SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName)
            {
                if (!_mapping.IsRdfValidForAlgorithm(_model.Session.CurrentRdfFields.Select(t=>t.FieldName).ToList(),currentDatabase.Plugin, currentDatabase.Algorithm))
                {
                    _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM { FilePath = SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName, FriendlyName = SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName });
                }
            }

            // The lookups fail if the plugin or algorithm is missing from the schema dictionaries,
            // so the database list and the schema must come from the same source.
            var currentSchema = _pluginSchema[currentDatabase.Plugin].Algorithms[currentDatabase.Algorithm];
            _model.Session.MaxEpisodes = currentSchema.MaxEpisodes;
            _model.Session.ShowSpell = !currentSchema.HideSpellOutput;
            _model.Session.EpisodeOutputFieldTitle = currentSchema.OutputEpisodeFieldsTitle ?? SharedGUIResources.Resources.Localisation.Strings.Single_EpisodeOutputField;
            _model.Session.ShowTariff = false;
            foreach (var field in currentSchema.OutputSpellFields)
            {
                // "Id" output fields are never shown.
                if (field.Name != "Id")
                {
                    AddField(field, _model.Session.OutputSpellFields, currentDatabase);
                }
            }
            foreach (var field in currentSchema.OutputEpisodeFields)
            {
                if (field.Name != "Id")
                {
                    AddField(field, _model.Session.CurrentEpisode.OutputEpisodeFields, currentDatabase);
                }
            }
            if (currentSchema is TariffAlgorithmSchema)
            {
                _model.Session.ShowTariff = !((TariffAlgorithmSchema) currentSchema).HideTariffOutput;
                foreach (var field in ((TariffAlgorithmSchema)currentSchema).OutputTariffFields)
                {
                    AddField(field, _model.Session.OutputPaymentFields, currentDatabase);
                }
            }
            // Mapping-only fields that have no schema definition get ForceCopy, so AddEpisode and
            // ClearEpisode always carry their value to the next episode.
            var extraFields = _mapping.GetNonAlgorithmFields(currentDatabase.Plugin, currentDatabase.Algorithm);
            foreach (var extraField in extraFields)
            {
                _model.Session.CurrentEpisode.InputFields.Add(new SingleSpellFieldVM { RdfName = extraField.name, FieldName = extraField.name, Value = extraField.value, ForceCopy = true });
            }
            foreach (var field in currentSchema.InputSpellFields)
            {
                // This changes the shared schema definition itself, so every later build of this
                // algorithm also starts with a spell Id of "1".
                if (field.Name == "Id")
                {
                    field.DefaultValue = "1";
                }
                AddField(field, _model.Session.InputSpellFields, currentDatabase);
                // The spell Id field just added is also put in the episode's inputs as the same
                // instance. It is therefore edited, sorted and sent alongside the episode fields.
                var spellId = _model.Session.InputSpellFields.LastOrDefault();
                if (spellId != null && spellId.FieldName == "Id")
                {
                    _model.Session.CurrentEpisode.InputFields.Add(spellId);
                }
            }
            // For an array field AddField appends several entries, and the last one is the highest
            // index. Only a field named "Id" is touched here, and the first episode's Id becomes
            // "1".
            foreach (var field in currentSchema.InputEpisodeFields)
            {
                AddField(field, _model.Session.CurrentEpisode.InputFields, currentDatabase);
                var episodeId = _model.Session.CurrentEpisode.InputFields.LastOrDefault();
                if (episodeId != null && episodeId.FieldName == "Id")
                {
                    episodeId.Value = "1";
                }
            }
            // RDF columns the mapping cannot resolve still get an empty input field, so every
            // column in the file appears on screen.
            foreach (var rdfField in _model.Session.CurrentRdfFields)
            {
                if (_mapping.GetRdfField(currentDatabase.Plugin, currentDatabase.Algorithm, null, true, rdfField.FieldName) == null)
                {
                    _model.Session.CurrentEpisode.InputFields.Add(new SingleSpellFieldVM { RdfName = rdfField.FieldName, FieldName = rdfField.FieldName, Value = string.Empty });
                }
            }
            // Sorting happens before the episode is added to SubProcesses, which means the
            // collection handler wires the fields in their final order.
            SortInputFieldsByRdf();
            RefreshDescriptions(_model.Session.CurrentEpisode);
            foreach (var field in _model.Session.OutputSpellFields)
            {
                field.ArrayFormat = "{0}";
                field.PropertyChanged += DescriptionPropertyChanged;
            }
            // Adding the episode runs SubProcessesOnCollectionChanged, which attaches the input
            // handlers and records an "AddEpisode" entry.
            _model.Session.SubProcesses.Add(_model.Session.CurrentEpisode);
            // Cleared again so the "AddEpisode" entry for this first episode cannot be undone.
            _undoHistory.Clear();

            // Stored in settings and persisted by Dispose.
            Properties.Settings.Default.Database_Last_Plugin = currentDatabase.Plugin;
            Properties.Settings.Default.Database_Last_Algorithm = currentDatabase.Algorithm;
        }

        internal bool CanRedo()
        {
            return _undoHistory.HasRedoHistory();
        }

        internal bool CanUndo()
        {
            return _undoHistory.HasUndoHistory();
        }

        /// <summary>
        /// Always sets result, to an empty list when it returns false. Each suggestion is paired
        /// with the description the description manager gives for that value under the current
        /// plugin.
        /// </summary>
        public bool LookupAutocompleteWithDescription(SingleSpellFieldVM field, string search, out IEnumerable<AutoCompleteWithDescriptionVM> result)
        {
            var autoComplete = new List<AutoCompleteWithDescriptionVM>();
            result = autoComplete;
            IEnumerable<string> autoCompleteResult;
            // No lookup happens for fields whose mapping disabled autocomplete.
            if (field.AutoCompleteEnabled && _autoCompleteManager.AutoComplete(_model.Session.CurrentDatabase.Plugin, field.FieldName, search, out autoCompleteResult, 10, false))
            {
                foreach (var s in autoCompleteResult)
                {
                    string description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin,
                        field.FieldName, s);
                    autoComplete.Add( new AutoCompleteWithDescriptionVM
                    {
                        Item = s,
                        Description = description
                    });
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Orders the current episode's inputs by RDF column number when an RDF is loaded, and by
        /// the mapping's field order otherwise.
        /// </summary>
        private void SortInputFieldsByRdf()
        {
            // Without an RDF, SortKey becomes the field's position in the mapping's field list.
            // Fields whose RdfName is not in that list keep the SortKey AddField gave them, which
            // is the list length at the time they were added.
            if (_model.Session.CurrentRdfFields == null || !_model.Session.CurrentRdfFields.Any())
            {
               IList<Field> fields = _mapping.GetFields(_model.Session.CurrentDatabase.Plugin, _model.Session.CurrentDatabase.Algorithm).ToList();
                for (var i = 0; i < fields.Count(); i++)
                {
                    foreach (var field in _model.Session.CurrentEpisode.InputFields.Where(t => t.RdfName == fields[i].name))
                    {
                        field.SortKey = i;
                    }
                }
            }
            else
            {
                foreach (SingleSpellFieldVM input in _model.Session.CurrentEpisode.InputFields)
                {
                    string stringToSearchFor;
                    // Array elements use the field's ArrayFormat with RdfName and a 1-based index.
                    // With a format of "{0}_{1}", RdfName "X" and Index 2, the column looked for
                    // is "X_3". Scalars look up their RdfName directly.
                    if (input.Index >= 0)
                    {
                        stringToSearchFor = string.Format(input.ArrayFormat, input.RdfName , input.Index + 1);
                    }
                    else
                    {
                        stringToSearchFor = input.RdfName;
                    }
                    var result = _model.Session.CurrentRdfFields.FirstOrDefault(t => t.FieldName == stringToSearchFor);
                    if (result != null)
                    {
                        // Fields with no matching column keep their earlier SortKey, which can
                        // place them between RDF columns.
                        input.SortKey = result.FieldNumber;
                    }
                }
            }
            // The collection is cleared and refilled because ObservableCollection has no sort;
            // OrderBy is stable, so equal keys keep their previous order.
            var sorted = _model.Session.CurrentEpisode.InputFields.OrderBy(t => t.SortKey).ToList();
            _model.Session.CurrentEpisode.InputFields.Clear();
            foreach (var singleSpellFieldVM in sorted)
            {
                _model.Session.CurrentEpisode.InputFields.Add(singleSpellFieldVM);
            }
        }

        /// <summary>
        /// Only Value changes schedule a regroup. The call runs at Background priority, after the
        /// pending input work on the dispatcher.
        /// </summary>
        private void InputOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "Value")
            {
                // Later changes made before the queued call runs see the flag and add nothing;
                // UpdateGroup clears it when it starts.
                if (!_updateGroupPending)
                {
                    _updateGroupPending = true;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateGroup));
                }
            }
        }

        /// <summary>
        /// Recomputes a field's Description after each Value change. The Description assignments
        /// raise their own notifications but are ignored here because they are not "Value".
        /// </summary>
        private void DescriptionPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var field = (SingleSpellFieldVM)sender;
            if (propertyChangedEventArgs.PropertyName == "Value")
            {
                // For a "DGVP" field containing "+", the description is looked up under the
                // "Combination" name instead of the field's own name.
                if (field.FieldName == "DGVP" && field.Value.Contains("+"))
                {
                    field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin, "Combination", field.Value);                }
                else if (field.Value.Contains(Environment.NewLine))
                {
                    field.Description = "";
                    // A multi-line value is described line by line. "A" and "B" on two lines give
                    // the description of A, a newline, then the description of B. A separator is
                    // added only once the text built so far is non-empty, so a blank first
                    // description adds no leading line.
                    var values = field.Value.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (var value in values)
                    {
                        if (!string.IsNullOrEmpty(field.Description))
                        {
                            field.Description += Environment.NewLine;
                        }
                        field.Description += _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin, field.FieldName, value);
                    }
                }
                else
                {
                    field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin, field.FieldName, field.Value);
                }
            }
        }

        /// <summary>
        /// Reacts to a new RDF selection by loading its column definitions and picking the database
        /// that best fits them. That choice in turn runs DatabaseChanged through the session
        /// handler.
        /// </summary>
        private void RdfChanged(FileVM newRdf)
        {
            _model.Session.CurrentRdfFields.Clear();
                // A null or default RDF only clears the column list and leaves the current
                // database untouched.
                if (newRdf != null && newRdf.FilePath != SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName)
                {
                List<RdfFieldDefinition> definition;
                if (RdfReader.LoadRDFDefinition(newRdf.FilePath, out definition))
                {
                    _model.Session.CurrentRdfFields = definition;
                    _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Log_ChangedRdf, _model.Session.CurrentRdf.FilePath)));

                    string bestPlugin;
                    string bestAlgorithm;
                    // When a best plugin and algorithm are found, the matching database becomes
                    // current and the method returns before the final reset below. If the list has
                    // no match, the database becomes null.
                    if (_mapping.DetermineBestAlgorithm(_model.Session.CurrentRdfFields.Select(t=>t.FieldName).ToList(), out bestPlugin, out bestAlgorithm, true))
                    {
                        _model.Session.CurrentDatabase =
                            _model.Databases.FirstOrDefault(t => t.Plugin == bestPlugin && t.Algorithm == bestAlgorithm);
                        return;
                    }
                    else
                    {
                        // The user is asked whether to open the file in a separate RDF process.
                        _model.Session.CurrentDatabase = null;
                        if (MessageBox.Show(SharedGUIResources.Resources.Localisation.Strings.Batch_Rdf_MissingFields, "Warning",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            // A DispatcherTimer with a one-tick interval that stops itself on its
                            // first tick defers creating the new process until the current
                            // property-change handling and the message box have returned.
                            var timer = new DispatcherTimer(DispatcherPriority.Background);
                            timer.Tick += (e, a) =>
                            {
                                ((DispatcherTimer) e).Stop();
                                _processManager.CreateNewProcess(SharedGUIResources.Resources.Localisation.Strings.Rdf_Process_Name,
                                    newRdf.FilePath);
                            };
                            timer.Interval = TimeSpan.FromTicks(1);
                            timer.Start();
                        }
                    }
                }
                else
                {
                    // An RDF that fails to load is removed from the history list, cleared from the
                    // session, logged and reported.
                    _model.RdfFileHistory.Remove(newRdf);
                    _model.Session.CurrentRdfFields.Clear();
                    _model.Session.CurrentRdf = null;
                    _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Log_FailedLoadRdf, newRdf.FilePath)));
                    MessageBox.Show(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Log_FailedLoadRdf, newRdf.FilePath), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Reached whenever no best algorithm was selected, so the database is cleared and
                // the screen is emptied.
                _model.Session.CurrentDatabase = null;
            }
        }

        /// <summary>
        /// Builds the view models for one schema field and appends them to the given list. An input
        /// string array becomes several indexed entries; everything else becomes a single entry.
        /// </summary>
        private void AddField(GrouperFieldDefinition field, ObservableCollection<SingleSpellFieldVM> list, DatabaseVM currentDatabaseVm)
        {
            Field mappingFieldDefinition =
                _mapping.ResolveToRdfField(currentDatabaseVm.Plugin, currentDatabaseVm.Algorithm, 
                field.Owner.ToString().ToLower(), field.Direction == FieldDirection.Input, 
                field.Name);
            // Fields whose mapping entry has rdfIgnore set are left out entirely.
            if (mappingFieldDefinition != null && mappingFieldDefinition.rdfIgnore)
            {
                return;
            }
            if (field.Type == "stringarray" && field.Direction == FieldDirection.Input)
            {
                // The element count comes from the mapping's default array size, or 10 when the
                // mapping gives none.
                int maxIndex = mappingFieldDefinition != null && mappingFieldDefinition.array != null ? mappingFieldDefinition.array.defaultSize : 10;
                // With an RDF loaded, the count becomes the largest number read from the names of
                // columns that start with the mapping name, and at least 1. Columns read as 1, 2
                // and 7 give 7 elements.
                if (_model.Session.CurrentRdfFields.Any() && mappingFieldDefinition != null)
                {
                    maxIndex = 1;
                    foreach (var rdfFieldDefinition in
                        _model.Session.CurrentRdfFields.Where(t =>
                            t.FieldName.StartsWith(mappingFieldDefinition.name)))
                    {
                        int number = 0;
                        if (FormatConverter.NumberFromStringWithJunk(rdfFieldDefinition.FieldName, ref number) &&
                            number > maxIndex)
                        {
                            maxIndex = number;
                        }
                    }

                }
                // Only mapped arrays get an RdfFieldCount. Changing its Count later goes through
                // RdfCount_PropertyChanged to add or remove elements.
                if (mappingFieldDefinition!=null && mappingFieldDefinition.array != null)
                {
                    var count = new RdfFieldCount
                    {
                        Count = maxIndex,
                        Min = mappingFieldDefinition.array.minSize,
                        FieldName = mappingFieldDefinition.name,
                        Label = field.Name,
                        Format = mappingFieldDefinition.format
                    };
                    count.PropertyChanged += RdfCount_PropertyChanged;
                    _model.Session.RdfFieldCounts.Add(count);
                }
                // Creates indexes 0 to maxIndex − 1. An element is required only below
                // RequiredLimit, so a limit of 2 makes indexes 0 and 1 required.
                for (var index = 0; index < maxIndex; index++)
                {
                    var fieldVM = new SingleSpellFieldVM
                    {
                        FieldName = field.Name,
                        Index = index,
                        SortKey = list.Count,
                        Value = field.DefaultValue,
                        Section = field.Owner,
                        SingleSpellNameOveride = mappingFieldDefinition != null ? mappingFieldDefinition.singleSpellNameOverride : null,
                        ValueFormat = field.IsDate ? SingleSpellFieldVM.Format.Date : (field.IsCurrency ? SingleSpellFieldVM.Format.Currency : SingleSpellFieldVM.Format.Text),
                        Required = field.Required && (field.RequiredLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || index < field.RequiredLimit),
                        RdfName = mappingFieldDefinition != null ? mappingFieldDefinition.name : "",
                        AutoCompleteEnabled = mappingFieldDefinition == null || !mappingFieldDefinition.disableAutocomplete
                    };
                    if (mappingFieldDefinition != null && !string.IsNullOrEmpty(mappingFieldDefinition.format))
                    {
                        fieldVM.ArrayFormat=mappingFieldDefinition.format;
                    }
                    list.Add(fieldVM);
                }
            }
            else
            {
                // Index −1 marks a scalar field, and AddToField, RemoveFromField,
                // SortInputFieldsByRdf and FormatFieldForDisplay all treat it that way. Output
                // string arrays get index 0 so their results are joined across lines.
                var fieldVM = new SingleSpellFieldVM
                {
                    FieldName = field.Name,
                    Value = field.DefaultValue,
                    Required = field.Required,
                    SortKey = list.Count,
                    Section = field.Owner,
                    SingleSpellNameOveride = mappingFieldDefinition != null ? mappingFieldDefinition.singleSpellNameOverride : null,
                    ValueFormat = field.IsDate ? SingleSpellFieldVM.Format.Date : (field.IsCurrency ? SingleSpellFieldVM.Format.Currency : SingleSpellFieldVM.Format.Text),
                    Index = field.Type == "stringarray" ? 0 : -1,
                    RdfName = mappingFieldDefinition != null ? mappingFieldDefinition.name : "",
                    AutoCompleteEnabled = mappingFieldDefinition == null || !mappingFieldDefinition.disableAutocomplete
                };
                list.Add(fieldVM);
            }
        }

        /// <summary>
        /// Reacts to any property change on a count, not only Count. It compares the wanted count
        /// with the current episode's highest index + 1 and adds or removes one element per step.
        /// </summary>
        private void RdfCount_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var count = sender as RdfFieldCount;
            if (count == null)
            {
                return;
            }
            // Current count is the highest Index among the current episode's fields with this
            // RdfName, plus one; indexes 0 to 4 give 5.
            var currentCount = _model.Session.CurrentEpisode.InputFields.Where(t => t.RdfName == count.FieldName).Max(t => t.Index) + 1;
            // Going from 5 to 7 calls AddToField twice, and going from 5 to 3 calls
            // RemoveFromField twice. Each call changes every episode, not only the current one.
            if (count.Count > currentCount)
            {
                for (int i = currentCount; i < count.Count; i++)
                {
                    AddToField(_model.Session.CurrentEpisode.InputFields.First(t => t.RdfName == count.FieldName));
                }
            }
            else if(count.Count <currentCount)
            {
                for (int i = currentCount; i > count.Count; i--)
                {
                    RemoveFromField(_model.Session.CurrentEpisode.InputFields.First(t => t.RdfName == count.FieldName));
                }
            }
        }

        /// <summary>
        /// Removes the highest-index element of the field's array in every episode, matched by
        /// FieldName. Scalar fields (Index −1) are ignored.
        /// </summary>
        public void RemoveFromField(SingleSpellFieldVM field)
        {
            if (field.Index == -1)
            {
                return;
            }
            foreach (var subProcess in _model.Session.SubProcesses)
            {
                var episode = subProcess as SingleEpisodeVM;
                if (episode != null)
                {
                    // The maximum is recalculated per episode, so each episode loses its own last
                    // element.
                    int maxIndex = episode.InputFields.Where(t => t.FieldName == field.FieldName).Max(t => t.Index);
                    for (var index = 0; index < episode.InputFields.Count; index++)
                    {
                        if (episode.InputFields[index].Index == maxIndex && episode.InputFields[index].FieldName ==
                            field.FieldName)
                        {
                            episode.InputFields.RemoveAt(index);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Appends one blank element after the highest-index element of the field's array in every
        /// episode, using the given field as the template.
        /// </summary>
        public void AddToField(SingleSpellFieldVM field)
        {
            if (field.Index == -1)
            {
                return;
            }
            foreach (var subProcess in _model.Session.SubProcesses)
            {
                var episode = subProcess as SingleEpisodeVM;
                if (episode != null)
                {
                    // The new element takes the next index and is cleared of value, description,
                    // error and required state.
                    int maxIndex = episode.InputFields.Where(t =>t.FieldName == field.FieldName).Max(t => t.Index);
                    var newField = new SingleSpellFieldVM(field)
                    {
                        Index = maxIndex + 1,
                        HasError = false,
                        HasWarning = false,
                        Required = false,
                        Value =  "",
                        Description = "",
                        ErrorMessage = ""
                    };
                    // Handlers are attached here because the element is inserted into an existing
                    // episode, so the SubProcesses add handler never sees it.
                    newField.PropertyChanged += DescriptionPropertyChanged;
                    newField.PropertyChanged += InputOnPropertyChanged;
                    newField.PropertyValueChanged += Input_PropertyValueChanged;
                    // The new element is inserted right after the current last element so the
                    // array stays contiguous. If no element matches within the loop, nothing is
                    // inserted into that episode.
                    for (var index = 0; index < _model.Session.CurrentEpisode.InputFields.Count; index++)
                    {
                        if (episode.InputFields[index].Index == maxIndex && episode.InputFields[index].FieldName ==
                            field.FieldName)
                        {
                            episode.InputFields.Insert(index + 1, newField);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills in Description for every input and output field of one episode, and sets it to
        /// empty for blank values. Used for fields whose values were set before any handler was
        /// attached.
        /// </summary>
        private void RefreshDescriptions(SingleEpisodeVM episode)
        {
            if (episode != null)
            {
                foreach (var field in episode.InputFields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin, field.FieldName, field.Value);
                    }
                    else
                    {
                        field.Description = "";
                    }
                }
                foreach (var field in episode.OutputEpisodeFields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin, field.FieldName, field.Value);
                    }
                    else
                    {
                        field.Description = "";
                    }
                }
            }
        }
        /// <summary>
        /// Records the path in the persisted RDF history, which is created on first use. Assigning
        /// CurrentRdf then starts RdfChanged through the session handler.
        /// </summary>
        public void SetRdf(string value)
        {
            if (Properties.Settings.Default.RDF_History == null)
            {
                Properties.Settings.Default.RDF_History = new StringCollection();
            }
            FileHistory.AddOrUpdateHistory(Properties.Settings.Default.RDF_History, value);
            _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM (value));
            // Makes sure the default RDF entry is also in the history list, so it can still be
            // selected.
            ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM { FilePath = SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName, FriendlyName = SharedGUIResources.Resources.Localisation.Strings.Single_DefaultRdf_FriendlyName });
        }

        /// <summary>
        /// Runs a regroup synchronously and logs how long it took in milliseconds, measured with
        /// DateTime.Now.
        /// </summary>
        public void UpdateGroupWithTime()
        {
            var start = DateTime.Now;
            UpdateGroup();
            _model.Session.Log.Add(Log.GenerateLogString(string.Format("{0}: {1}ms", SharedGUIResources.Resources.Localisation.Strings.Single_Log_Grouped, (DateTime.Now - start).TotalMilliseconds)));
        }

        /// <summary>
        /// Builds a JSON reply in the same shape the plugin returns, so the normal display code can
        /// show the failure. Only fields the mapping marks as sortable are checked. The first
        /// episode's trimmed values are the reference: a blank required value gives "is blank",
        /// and a trimmed value that differs gives "is inconsistent".
        /// </summary>
        private bool FailBlankAndConsistencySpell(StringBuilder response,
            IEnumerable<SingleSpellFieldVM> inputSpell, IEnumerable<SingleEpisodeVM> inputEpisodes)
        {
            // The reply is written even when nothing fails, but the caller only uses it when true
            // is returned.
            bool fail = false;
            var errorStringBuilder = new StringBuilder(1024);
            var firstEpisodeFields = new Dictionary<string, string>();
            response.Append(@"{ ""Success"": false,");

            errorStringBuilder.Append(@"""Errors"": [");

            var firstEpisode = inputEpisodes.FirstOrDefault();
            if (firstEpisode != null)
            {
                foreach (var field in firstEpisode.InputFields)
                {
                    if (_mapping.IsFieldSortable(_model.Session.CurrentDatabase.Plugin, _model.Session.CurrentDatabase.Algorithm, field.RdfName, true))
                    {
                        // Keys are RdfNames, so the array elements that share one RdfName
                        // overwrite each other and the highest index's value becomes the reference
                        // for all of them.
                        firstEpisodeFields[field.RdfName] = field.Value.Trim();
                    }
                }
            }
            foreach (var singleSpellEpisodeVm in inputEpisodes)
            {
                foreach (var field in singleSpellEpisodeVm.InputFields)
                {
                    if (firstEpisodeFields.ContainsKey(field.RdfName))
                    {
                        var value = field.Value.Trim();
                        // A blank value is reported only when the field is required. A blank
                        // optional field is compared with the reference like any other value.
                        if (string.IsNullOrEmpty(value) && field.Required)
                        {
                            if (fail) errorStringBuilder.Append(",");
                            errorStringBuilder.Append(@"{""Field"": """ + field.FieldName + @""",""Message"": ");
                            errorStringBuilder.Append(@"""is blank""");
                            errorStringBuilder.Append(@",""Value"": """",""Index"": """",""Section"":");
                            if (field.Section == FieldOwner.Episode)
                                errorStringBuilder.Append(@"""episode""}");
                            else
                                errorStringBuilder.Append(@"""spell""}");
                            fail = true;
                        }
                        else if (firstEpisodeFields[field.RdfName] != value)
                        {
                            if (fail) errorStringBuilder.Append(",");
                            errorStringBuilder.Append(@"{""Field"": """ + field.FieldName + @""",""Message"": ");
                            errorStringBuilder.Append(@"""is inconsistent""");
                            errorStringBuilder.Append(@",""Value"": """",""Index"": """",""Section"":");
                            if (field.Section == FieldOwner.Episode)
                                errorStringBuilder.Append(@"""episode""}");
                            else
                                errorStringBuilder.Append(@"""spell""}");
                            fail = true;
                        }
                    }
                }
                // Checking stops after the first episode that produced any error, though every
                // error in that episode is kept.
                if (fail)
                {
                    break;
                }
            }
            errorStringBuilder.Append("]");
            response.Append(errorStringBuilder.ToString());
            // Every episode gets an entry marked unsuccessful, so UpdateGroup can clear each
            // episode's output fields by position.
            response.Append(@", ""HRG"": ""UZ01Z"", ""Episodes"":[");
            foreach (var ep in inputEpisodes)
            {
                response.Append(@"{""Id"":""" + ep.EpisodeOrder + @""",""Success"":""false"",");
                response.Append(@"""HRG"": ""UZ01Z""");
                response.Append(@"},");
            }
            response.Append("]}");
            return fail;
        }

        private bool FailBlankAndConsistency(StringBuilder err, IEnumerable<SingleSpellFieldVM> inputSpell, IEnumerable<SingleEpisodeVM> inputEpisodes)
        {
            // The check runs only when there is more than one output spell field; otherwise the &&
            // skips it and response stays empty.
            return _model.Session.OutputSpellFields.Count > 1 && FailBlankAndConsistencySpell(err, inputSpell, inputEpisodes);
        }
        /// <summary>
        /// Regroups the whole spell and writes the results into the output fields and the input
        /// error flags. It is called directly and through the dispatcher queue set up by
        /// InputOnPropertyChanged.
        /// </summary>
        public void UpdateGroup()
        {
            // Cleared first so edits made during or after this run can queue another one.
            _updateGroupPending = false;
            if (_model.Session == null)
            {
                return;
            }
            if (_model.Session.CurrentDatabase != null)
            {
                // Any regroup counts as an unsaved change; Export and ExportHtml reset it.
                _model.Session.UnsavedChanges = true;
                var response = new StringBuilder(1024);
                // A blank or inconsistent value stops grouping before the plugin is called, and
                // the locally built reply is shown instead.
                if (FailBlankAndConsistency(response, _model.Session.InputSpellFields, _model.Session.SubProcesses.ToArray().Select(t => (SingleEpisodeVM) t)))
                {
                    ClearGrouping();
                    // The local reply has an "Errors" list at its root, so an output spell field
                    // named "Errors" shows the failures and the other spell fields are blanked.
                    var data = JObject.Parse(response.ToString());

                    int episodeCount = 0;
                    foreach (var field in _model.Session.OutputSpellFields)
                    {
                        FormatFieldForDisplay(field, "spell", data);
                    }

                    // The local episode entries carry no "Errors", so ProcessEpisodeErrors only
                    // clears each episode's flags. Output fields whose names match keys in the
                    // entry take those values, and the rest are blanked.
                    foreach (var episode in data["Episodes"])
                    {
                        if (episodeCount >= 0 && episodeCount < _model.Session.SubProcesses.Count)
                        {
                            ProcessEpisodeErrors(((SingleEpisodeVM)_model.Session.SubProcesses[episodeCount]).InputFields, episode as JObject);
                            foreach (var field in ((SingleEpisodeVM) _model.Session.SubProcesses[episodeCount]).OutputEpisodeFields)
                            {
                                FormatFieldForDisplay(field, "episode", episode as JObject);
                            }
                        }
                        episodeCount++;
                    }
                    return;
                }

                // Without a matching plugin for the database's major version, nothing is shown and
                // the earlier results stay on screen.
                var plugin = _database.GetPlugin(_model.Session.CurrentDatabase.Plugin, _model.Session.CurrentDatabase.VersionMjr);
                if (plugin != null)
                {

                    // The initial buffer size is 1024 per episode plus one, so three episodes give
                    // 4096 characters.
                    var builder = new StringBuilder(1024 * (_model.Session.SubProcesses.Count + 1));

                    var payload = SpellToPayload.Create(_model.Session.CurrentDatabase.Algorithm, _model.Session.InputSpellFields, _model.Session.SubProcesses.ToArray().Select(t => (SingleEpisodeVM)t));
                    // A positive result is used as a size: the builder's capacity is raised to it
                    // and the call is repeated once. Only a result of 0 is parsed and displayed.
                    int result = plugin.Group(_model.Session.CurrentDatabase.VersionMnr, payload, builder);
                    if (result > 0)
                    {
                        builder.Capacity = result;
                        result = plugin.Group(_model.Session.CurrentDatabase.VersionMnr, payload, builder);
                    }
                    if (result == 0)
                    {
                        JObject data = JObject.Parse(builder.ToString());
                        if (data != null)
                        {
                            int episodeCount = 0;
                            // Plugin episode entries are matched to SubProcesses by position;
                            // extra entries are skipped.
                            foreach (var episode in data["Episodes"])
                            {

                                if (episodeCount >= 0 && episodeCount < _model.Session.SubProcesses.Count)
                                {
                                    ProcessEpisodeErrors(((SingleEpisodeVM)_model.Session.SubProcesses[episodeCount]).InputFields, episode as JObject);
                                    foreach (var field in ((SingleEpisodeVM)_model.Session.SubProcesses[episodeCount]).OutputEpisodeFields)
                                    {
                                        FormatFieldForDisplay(field, "episode", episode as JObject);
                                    }
                                }
                                episodeCount++;
                            }
                            // If the reply has no "Tariff" object, the null passed here makes
                            // FormatFieldForDisplay fail and blank each payment field.
                            foreach (var field in _model.Session.OutputPaymentFields)
                            {
                                FormatFieldForDisplay(field, "tariff",data["Tariff"] as JObject );
                            }
                            foreach (var field in _model.Session.OutputSpellFields)
                            {
                                FormatFieldForDisplay(field, "spell", data);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Resets every input field's error and warning state, then marks fields named in the
        /// reply's "Errors" list. Only fields in the episode section are ever marked; any exception
        /// is logged and stops the marking.
        /// </summary>
        private void ProcessEpisodeErrors(ObservableCollection<SingleSpellFieldVM> inputFields, JObject data)
        {
            try
            {
                foreach (var field in inputFields)
                {
                    if (field.HasError)
                    {
                        field.HasError = false;
                        field.ErrorMessage = String.Empty;
                    }
                    if (field.HasWarning)
                    {
                        field.HasWarning = false;
                    }
                }
                if (data.ContainsKey("Errors"))
                {
                    foreach (JToken error in data["Errors"])
                    {
                        if (error["Field"] != null)
                        {
                            string f;
                            if ((f = error["Field"].ToString()).Any())
                            {
                                int i=-1;
                                // When an Index is given and parses, only the element with that
                                // index matches. Otherwise the first field with that name is used.
                                var indexSpecified = error["Index"] != null && int.TryParse(error["Index"].ToString(), out i);
                                foreach (var item in
                                    inputFields.Where(item => item.FieldName == f && item.Section == FieldOwner.Episode))
                                {
                                    // A Section of "Warning" marks a warning and keeps any message
                                    // off the field. Anything else marks an error and stores the
                                    // message.
                                    if (!indexSpecified || item.Index == i)
                                    {
                                        if (error["Section"] != null && error["Section"].ToString() == "Warning")
                                        {
                                            item.HasWarning = true;
                                        }
                                        else
                                        {
                                            item.HasError = true;
                                            item.ErrorMessage = error["Message"].ToString();
                                        }
                                        // Each error marks one field at most.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _model.Session.Log.Add(Log.GenerateLogString("Failed to group field:" + ex.Message));
            }
        }
        /// <summary>
        /// Writes one output field from the matching key in a JSON object. A missing key or any
        /// exception blanks the field.
        /// </summary>
        private void FormatFieldForDisplay(SingleSpellFieldVM field, string section, JObject data)
        {
            try
            {
                if (data.ContainsKey(field.FieldName))
                {
                    // The "Errors" output field collects every non-warning error into three
                    // parallel newline-separated texts, one line per error.
                    if (field.FieldName == "Errors")
                    {
                        var desc = new StringBuilder();
                        var values = new StringBuilder();
                        var fields = new StringBuilder();
                        var error = false;
                        foreach (var errorToken in data[field.FieldName])
                        {
                            if (errorToken["Section"]==null || errorToken["Section"].ToString() != "Warning")
                            {
                                if (error)
                                {
                                    desc.Append(Environment.NewLine);
                                    values.Append(Environment.NewLine);
                                    fields.Append(Environment.NewLine);
                                }
                                // The arguments bind by position, so desc receives what
                                // FormatErrorMessage writes to its fields parameter: the resolved
                                // field name. The builder called fields receives the friendly name
                                // and message.
                                FormatErrorMessage(section, errorToken, desc, values, fields);
                                error = true;
                            }
                        }
                        field.HasError = error;

                        // With errors, the field's label becomes the list of failing field names,
                        // its value the offending values and its error message the descriptions.
                        // NotifyChanged then refreshes the displayed FriendlyName.
                        if (error)
                        {
                            field.SingleSpellNameOveride = desc.ToString();
                            field.Value = values.ToString();
                            field.ErrorMessage = fields.ToString();
                        }
                        else
                        {
                            field.RdfName = null;
                            field.ErrorMessage = null;
                            field.Value = "";
                        }
                        field.NotifyChanged("FriendlyName", null, "FormatFieldForDisplay");
                    }
                    else if(field.Index>=0)
                    {
                        // Array outputs are shown one item per line, which
                        // DescriptionPropertyChanged and PrintFieldToHtmlBuffer split back apart.
                        var valueBuilder = new StringBuilder();
                        foreach (var t in data[field.FieldName])
                        {
                            if (valueBuilder.Length > 0)
                            {
                                valueBuilder.Append(Environment.NewLine);
                            }
                            valueBuilder.Append(t);
                        }
                        field.Value = valueBuilder.ToString();
                    }
                    else
                    {
                        var format = field.ValueFormat;
                        if (format == SingleSpellFieldVM.Format.Currency)
                        {
                            // Currency values are read as decimal and formatted with the current
                            // culture's currency format.
                            var desVal = Newtonsoft.Json.JsonConvert.DeserializeObject<decimal>(data[field.FieldName].ToString(Newtonsoft.Json.Formatting.None));
                            field.Value = desVal.ToString("C");
                        }
                        else
                        {
                            field.Value = (string)data[field.FieldName];
                        }
                    }
                }
                else
                {
                    // A key missing from the reply blanks the field. An "Errors" field also loses
                    // its flags, and in the spell section its label is reset to "Spell Errors".
                    field.Value = "";
                    if (field.FieldName == "Errors")
                    {
                        field.HasWarning = field.HasError = false;
                        field.SingleSpellNameOveride = section=="spell"?"Spell Errors":null;
                        field.ErrorMessage = null;
                        field.NotifyChanged("FriendlyName", null, "FormatFieldForDisplay");
                    }
                }
            }
            catch (Exception)
            {
                field.Value = "";
            }
        }

        /// <summary>
        /// Appends one error to three builders: the resolved field name, the reported value, and
        /// the friendly name followed by the message. A Section on the error replaces the section
        /// passed in for the mapping lookup.
        /// </summary>
        private void FormatErrorMessage(string section, JToken errorToken, StringBuilder fields, StringBuilder values, StringBuilder descriptions)
        {
            if (errorToken["Field"] != null && errorToken["Field"].ToString().Any())
            {
                if (errorToken["Section"] != null)
                {
                    section = errorToken["Section"].ToString();
                }
                Field field = _mapping.ResolveToRdfField(_model.Session.CurrentDatabase.Plugin,
                    _model.Session.CurrentDatabase.Algorithm, 
                    section, true,
                    errorToken["Field"].ToString());

                int index = -1;

                // An Index that is present but not an integer counts as no index, just as when it
                // is absent.
                if (errorToken["Index"] != null && !int.TryParse(errorToken["Index"].ToString(), out index))
                {
                    index = -1;
                }
                if (field != null)
                {
                    // Indexed names use the mapping's format with the name and a 1-based index, or
                    // else the name, a space and the index. Name "X" with index 2 gives "X 3".
                    if (index >= 0)
                    {
                        if (field.format != null)
                        {
                            fields.Append(string.Format(field.format, field.name, index + 1));
                        }
                        else
                        {
                            fields.Append(field.name + " " + (index + 1));
                        }
                    }
                    else
                    {
                        fields.Append(field.name);
                    }
                }
                else
                {
                    fields.Append(errorToken["Field"]);
                }

                if (field != null)
                {
                    // Index 0 uses friendlyName1 when the mapping has one; every other case uses
                    // friendlyName.
                    if (index == 0 && !string.IsNullOrEmpty(field.friendlyName1))
                    {
                        descriptions.Append(field.friendlyName1);
                        descriptions.Append(" ");
                    }
                    else if (!string.IsNullOrEmpty(field.friendlyName))
                    {
                        descriptions.Append(field.friendlyName);
                        descriptions.Append(" ");
                    }
                }
            }
            // An empty value appends nothing, so the value line for that error is blank.
            if (errorToken["Value"] != null && errorToken["Value"].ToString().Any())
            {
                values.Append(errorToken["Value"]);
            }
            // The message is always appended, even when the error names no field.
            descriptions.Append(errorToken["Message"]);
        }

        /// <summary>
        /// Blanks all outputs and clears error and warning flags, so a failed run does not leave
        /// results from an earlier run on screen.
        /// </summary>
        private void ClearGrouping()
        {
            foreach (var field in _model.Session.OutputSpellFields)
            {
                field.Value = "";
                field.HasWarning = field.HasError = false;
            }
            foreach (var field in _model.Session.OutputPaymentFields)
            {
                field.Value = "";
                field.HasWarning = field.HasError = false;
            }
            foreach (var subProcess in _model.Session.SubProcesses)
            {

                foreach (var field in ((SingleEpisodeVM) subProcess).InputFields)
                {
                    if (field.HasError)
                    {
                        field.HasError = false;
                        field.ErrorMessage = String.Empty;
                    }
                    if (field.HasWarning)
                    {
                        field.HasWarning = false;
                    }
                }
                foreach (var field in ((SingleEpisodeVM) subProcess).OutputEpisodeFields)
                {
                    field.HasWarning = field.HasError = false;
                    field.Value = "";
                    if (field.FieldName == "Errors")
                    {
                        field.RdfName = null;
                        field.ErrorMessage = null;
                        field.NotifyChanged("FriendlyName", null, "ClearGrouping");
                    }
                }
            }
        }

        /// <summary>
        /// Takes a 0-based list index; every other episode is deselected first.
        /// </summary>
        public void SelectEpisode(int episodeIndex)
        {
            for (var index = 0; index < _model.Session.SubProcesses.Count; index++)
            {
                if (index != episodeIndex)
                {
                    _model.Session.SubProcesses[index].IsSelected = false;
                }
            }

            // With SupressEpisodeEvent set, the episode becomes current without calling Select or
            // expanding the session.
            if (episodeIndex >= 0 && episodeIndex < _model.Session.SubProcesses.Count)
            {
                var selectedSubProcess = (SingleEpisodeVM)_model.Session.SubProcesses[episodeIndex];
                _model.Session.CurrentEpisode = selectedSubProcess;
                if (!_model.Session.SupressEpisodeEvent)
                {
                    selectedSubProcess.Select();
                    _model.Session.IsExpanded = true;
                }
            }
            else if (episodeIndex >= _model.Session.SubProcesses.Count)
            {
                // An index past the end is clamped by setting the 1-based CurrentEpisodeIndex to
                // the count. That raises the change again and selects the last episode; with 3
                // episodes, index 5 ends up selecting index 2.
                _model.Session.CurrentEpisodeIndex = _model.Session.SubProcesses.Count;
            }
        }

        /// <summary>
        /// Creates a new episode from the last one, applying the schema's copy rules, and appends
        /// it. Returns false without a database, when there are no episodes, or when MaxEpisodes
        /// has been reached.
        /// </summary>
        public bool AddEpisode()
        {
            if (_model.Session.CurrentDatabase == null)
            {
                return false;
            }
            var existingEpisode = (SingleEpisodeVM) _model.Session.SubProcesses.LastOrDefault();
            if (existingEpisode != null && _model.Session.SubProcesses.Count < _model.Session.MaxEpisodes)
            {
                // TotalEpisodes only grows here and resets to 1 in DatabaseChanged, so new Ids
                // keep counting after deletions. Adding two episodes gives Ids 2 and 3, and adding
                // one more after a delete gives 4.
                _model.Session.TotalEpisodes++;
                var newEpisode = new SingleEpisodeVM(_model.Session) { Name = SharedGUIResources.Resources.Localisation.Strings.Single_Episode , EpisodeOrder = _model.Session.SubProcesses.Count + 1};
                foreach (var field in existingEpisode.InputFields)
                {
                    // Each input field is copied from the last episode with its error flags
                    // cleared, and the spell or episode schema decides the new value.
                    var newField = new SingleSpellFieldVM(field) {HasError=false, HasWarning=false};

                    if (newField.Section == FieldOwner.Spell)
                    {
                        foreach (var fieldDefinition in _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm].InputSpellFields)
                        {
                            if (fieldDefinition.Name == newField.FieldName)
                            {
                                // The same persist, increment and default rules as ClearEpisode,
                                // matched by field name in the spell schema.
                                if (fieldDefinition.PersistOnCopy && (fieldDefinition.PersistOnCopyLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || field.Index < fieldDefinition.PersistOnCopyLimit))
                                {
                                    newField.Value = field.Value;
                                }
                                else if (fieldDefinition.IncrementOnCopy)
                                {
                                    if (fieldDefinition.IsDate)
                                    {
                                        DateTime dateTime;
                                        if (!DateTime.TryParseExact(field.Value, "yyyyMMdd",null, DateTimeStyles.None, out dateTime))
                                        {
                                            // When the previous value does not parse, the loop
                                            // exits and the new field keeps whatever the copy
                                            // constructor gave it.
                                            break;
                                        }
                                        newField.Value = dateTime.AddDays(1.0).ToString("yyyyMMdd");
                                    }
                                    else
                                    {
                                        int i = 0;
                                        if (!int.TryParse(field.Value, out i))
                                        {
                                            break;
                                        }
                                        newField.Value = (++i).ToString("D");
                                    }
                                }
                                else
                                {
                                    newField.Value = fieldDefinition.DefaultValue;
                                }
                                break;
                            }
                        }
                    }
                    else if(newField.Section == FieldOwner.Episode)
                    {
                        if (newField.FieldName == "Id")
                        {
                            // The episode Id uses the running total, not the new episode's
                            // position.
                            newField.Value = _model.Session.TotalEpisodes.ToString("D");
                        }
                        else
                        {
                            foreach (var fieldDefinition in _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm].InputEpisodeFields)
                            {
                                if (fieldDefinition.Name == newField.FieldName)
                                {
                                    if (fieldDefinition.PersistOnCopy && (fieldDefinition.PersistOnCopyLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || field.Index <fieldDefinition.PersistOnCopyLimit))
                                    {
                                        newField.Value = field.Value;
                                    }
                                    else if (fieldDefinition.IncrementOnCopy)
                                    {
                                        if (fieldDefinition.IsDate)
                                        {
                                            DateTime dateTime;
                                            if (!DateTime.TryParseExact(field.Value, "yyyyMMdd",null, DateTimeStyles.None, out dateTime))
                                            {
                                                break;
                                            }
                                            newField.Value = dateTime.AddDays(1.0).ToString("yyyyMMdd");
                                        }
                                        else
                                        {
                                            int i = 0;
                                            if (!int.TryParse(field.Value, out i))
                                            {
                                                break;
                                            }
                                            newField.Value = (++i).ToString("D");
                                        }
                                    }
                                    else
                                    {
                                        newField.Value = fieldDefinition.DefaultValue;
                                    }
                                    break;
                                }
                            }
                            
                        }
                    }
                    // ForceCopy fields, such as the mapping's extra fields, always take the
                    // previous value, overriding the schema rules above.
                    if (field.ForceCopy)
                    {
                        newField.Value = field.Value;
                    }
                    newEpisode.InputFields.Add(newField);
                }
                foreach (var field in existingEpisode.OutputEpisodeFields)
                {
                    // Output fields are rebuilt without values or descriptions, so the new episode
                    // shows nothing until the regroup below fills them.
                    var newField = new SingleSpellFieldVM
                    {
                        FieldName = field.FieldName,
                        RdfName = field.RdfName,
                        SingleSpellNameOveride = field.SingleSpellNameOveride,
                        Index = field.Index,
                        ArrayFormat = field.ArrayFormat,
                        SortKey = field.SortKey
                    };
                    if (newField.FieldName == "Errors")
                    {
                        newField.RdfName=null;
                    }
                    newEpisode.OutputEpisodeFields.Add(newField);
                }
                // Descriptions are filled in directly because the new fields' values were set
                // before any handler was attached.
                RefreshDescriptions(newEpisode);
                _model.Session.SubProcesses.Add(newEpisode);
                _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Single_Log_AddEpisode, newEpisode.Name)));
                // Adding to SubProcesses has already wired the fields and recorded history; the
                // regroup runs at once so the new episode shows results.
                UpdateGroup();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the given episode, or the current one if none is given. Deleting the only
        /// episode instead resets the whole spell through DatabaseChanged.
        /// </summary>
        public bool DeleteEpisode(BaseSubProcessVM subProcess = null)
        {
            if (subProcess == null)
            {
                subProcess = _model.Session.CurrentEpisode;
            }
            if (subProcess != null)
            {
                // The removal goes through the collection handler, which detaches the fields and
                // records a "RemoveEpisode" entry that can be undone.
                if (_model.Session.SubProcesses.Count > 1)
                {
                    subProcess.IsSelected = false;
                    _model.Session.SubProcesses.Remove(subProcess);
                    // The episode now at the removed one's 1-based position is shown, clamped so
                    // it never points past the last episode.
                    _model.Session.CurrentEpisodeIndex = Math.Min(((SingleEpisodeVM) subProcess).EpisodeOrder,_model.Session.SubProcesses.Count);
                    // Episodes from the removed position on are renumbered to their 1-based list
                    // positions. Removing episode 2 of 4 turns the old orders 3 and 4 into 2 and
                    // 3.
                    for (var subProcessIndex = ((SingleEpisodeVM) subProcess).EpisodeOrder - 1;
                        subProcessIndex < _model.Session.SubProcesses.Count;
                        subProcessIndex++)
                    {
                        ((SingleEpisodeVM) _model.Session.SubProcesses[subProcessIndex]).EpisodeOrder = subProcessIndex + 1;
                    }
                    UpdateGroup();
                }
                else
                {
                    // Resets to a single fresh episode and clears the undo history, so deleting
                    // the last episode cannot be undone.
                    DatabaseChanged(_model.Session.CurrentDatabase);
                }
                _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Single_Log_DeleteEpisode, subProcess.Name)));

                return true;
            }
            return false;
        }

        /// <summary>
        /// Regroups first so exported results match the inputs, then writes a CSV with one row per
        /// episode. Any exception is logged and shown, and the file may already be partly written.
        /// </summary>
        public void Export(string filePath)
        {
            try
            {
                UpdateGroupWithTime();
                using (var writer = new StreamWriter(filePath))
                {
                    var firstEpisode = _model.Session.SubProcesses.FirstOrDefault() as SingleEpisodeVM;
                    if (firstEpisode != null)
                    {
                        // Headers come from the first episode, so every episode is expected to
                        // have the same fields in the same order.
                        writer.Write("SingleSpellId");
                        foreach (var field in firstEpisode.InputFields)
                        {
                            writer.Write(",");
                            writer.Write(EscapeField(field.FriendlyName));
                        }
                        foreach (var field in firstEpisode.OutputEpisodeFields)
                        {
                            writer.Write(",");
                            writer.Write(EscapeField(field.FriendlyName));
                        }
                        if (_model.Session.ShowSpell)
                        {
                            foreach (var field in _model.Session.OutputSpellFields)
                            {
                                writer.Write(",");
                                writer.Write(EscapeField("Spell_"+field.FriendlyName));
                            }
                        }
                        writer.WriteLine();
                    }

                    foreach (SingleEpisodeVM subProcess in _model.Session.SubProcesses)
                    {
                        // The first column is the session name and episode name, written without
                        // EscapeField.
                        writer.Write( _model.Session.Name + ": " + subProcess.Name);

                        foreach (var field in subProcess.InputFields)
                        {
                            writer.Write(",");
                            writer.Write(EscapeField(field.Value));
                        }
                        foreach (var field in subProcess.OutputEpisodeFields)
                        {
                            writer.Write(",");
                            writer.Write(EscapeField(field.Value));
                        }
                        if (_model.Session.ShowSpell)
                        {
                            foreach (var field in _model.Session.OutputSpellFields)
                            {
                                writer.Write(",");
                                writer.Write(EscapeField(field.Value));
                            }
                        }
                        writer.WriteLine();
                    }
                    _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Single_Log_Export, filePath)));
                    // Only a completed export clears the unsaved-changes flag.
                    _model.Session.UnsavedChanges = false;
                }
            }
            catch (Exception ex)
            {
                _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Single_Log_Export_Error, ex.Message)));
                MessageBox.Show(String.Format("{0}: {1}", SharedGUIResources.Resources.Localisation.Strings.Single_Log_Export_Error, ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Quotes values containing a comma or newline, and first replaces each newline with ";".
        /// "a,b" becomes "\"a,b\"" and a two-line value becomes "\"A;B\"". Null passes through, and
        /// the writer then writes nothing for it.
        /// </summary>
        public string EscapeField(string value)
        {
            if (value == null)
            {
                return null;
            }
            var hasTerms = value.Contains(",");
            if (value.Contains(Environment.NewLine))
            {
                value = value.Replace(Environment.NewLine, ";");
                hasTerms = true;
            }
            if (hasTerms)
            {
                value = "\"" + value + "\"";
            }
            return value;
        }

        /// <summary>
        /// Fills the localised HTML templates with every field's name, value and description,
        /// writes the file and opens it in Internet Explorer. Unlike Export, it uses the current
        /// results without regrouping first.
        /// </summary>
        public void ExportHtml(string fileName)
        {
            var html = new StringBuilder();
            var episodes = new StringBuilder();

            var spellFields = new StringBuilder();
            var tariffFields = new StringBuilder();
            string style = "";
            if (!_model.Session.ShowSpell)
            {
                style += SharedGUIResources.Resources.Localisation.ProductLocalisation.SingleSpell_HTML_NoSpellStyle;
            }
            if (!_model.Session.ShowTariff)
            {
                style += SharedGUIResources.Resources.Localisation.ProductLocalisation.SingleSpell_HTML_NoTariffStyle;
            }

            html.Append(SharedGUIResources.Resources.Localisation.ProductLocalisation.SingleSpell_HTML_Header.Replace("{TEMPLATE_ADDITIONAL_STYLES}", style));

            // The spell and tariff rows are built once and inserted into every episode block, so
            // they repeat for each episode.
            foreach (var field in _model.Session.OutputSpellFields)
            {
                PrintFieldToHtmlBuffer(spellFields, field);
            }

            foreach (var field in _model.Session.OutputPaymentFields)
            {
                PrintFieldToHtmlBuffer(tariffFields, field);
            }

            foreach (var subProcess in _model.Session.SubProcesses)
            {
                var episode = subProcess as SingleEpisodeVM;
                var inputFields = new StringBuilder();
                var outputFields = new StringBuilder();
                string episodeBlock;
                foreach (var singleSpellFieldVM in episode.InputFields)
                {
                    PrintFieldToHtmlBuffer(inputFields, singleSpellFieldVM);
                }
                foreach (var singleSpellFieldVM in episode.OutputEpisodeFields)
                {
                    PrintFieldToHtmlBuffer(outputFields, singleSpellFieldVM);
                }
                {
                    episodeBlock =
                        SharedGUIResources.Resources.Localisation.ProductLocalisation.SingleSpell_HTML_Episode.Replace(
                            "{TEMPLATE_EPISODE_NAME}", subProcess.Name);

                    episodeBlock = episodeBlock.Replace("{TEMPLATE_OUTPUT_SPELLFIELDS}", spellFields.ToString());
                    episodeBlock = episodeBlock.Replace("{TEMPLATE_OUTPUT_TARIFFFIELDS}", tariffFields.ToString());
                    episodeBlock = episodeBlock.Replace("{TEMPLATE_OUTPUT_EPISODEFIELDS}", outputFields.ToString());
                    episodeBlock = episodeBlock.Replace("{TEMPLATE_INPUTFIELDS}", inputFields.ToString());
                    episodes.Append(episodeBlock);
                }
            }
            html.Append(SharedGUIResources.Resources.Localisation.ProductLocalisation.SingleSpell_HTML_Body.Replace("{TEMPLATE_EPISODES}",episodes.ToString()));
            using (var writeText = new StreamWriter(fileName))
            {
                writeText.Write(html);
            }
            _model.Session.UnsavedChanges = false;
            // The file has been written and closed by this point, before the browser is started.
            Process.Start("iexplore.exe",fileName);
        }

        /// <summary>
        /// Writes table rows for one field, with multi-line values split into one row per line and
        /// the error or warning class on each cell.
        /// </summary>
        private void PrintFieldToHtmlBuffer(StringBuilder outputFields, SingleSpellFieldVM field)
        {
            if (field.Value.Contains(Environment.NewLine))
            {
                string[] friendlyNames = field.FriendlyName.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                string[] values = field.Value.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                string[] descriptions = (field.Description + field.ErrorMessage).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                // A single label is kept for the first row and the other rows get blank labels, so
                // a three-line value under one name still lines up.
                if (friendlyNames.Length == 1)
                {
                    string[] array = Enumerable.Repeat("", values.Length).ToArray();
                    array[0] = friendlyNames[0];
                    friendlyNames = array;
                }
                // Only as many rows as the shortest of labels, values and descriptions are
                // written. Three values with a one-line description give one row.
                for (var i = 0; i < friendlyNames.Length && i < values.Length && i < descriptions.Length; i++)
                {
                    outputFields.Append("<tr><td" + GenerateCellClass(field) + ">");
                    outputFields.Append(System.Web.HttpUtility.HtmlEncode(friendlyNames[i]));
                    outputFields.Append("</td><td" + GenerateCellClass(field) + ">");
                    outputFields.Append(System.Web.HttpUtility.HtmlEncode(values[i]));
                    outputFields.Append("</td><td" + GenerateCellClass(field) + ">");
                    outputFields.Append(System.Web.HttpUtility.HtmlEncode(descriptions[i]));
                    outputFields.Append("</td></tr>");
                }
            }
            else
            {
                outputFields.Append("<tr><td" + GenerateCellClass(field) + ">");
                outputFields.Append(System.Web.HttpUtility.HtmlEncode(field.FriendlyName));
                outputFields.Append("</td><td" + GenerateCellClass(field) + ">");
                outputFields.Append(System.Web.HttpUtility.HtmlEncode(field.Value));
                outputFields.Append("</td><td" + GenerateCellClass(field) + ">");

                outputFields.Append(System.Web.HttpUtility.HtmlEncode(field.Description));
                // On a single-line "Errors" field the error message is appended after the
                // description in the same cell.
                if (field.FieldName.Equals("Errors"))
                {
                    outputFields.Append(System.Web.HttpUtility.HtmlEncode(field.ErrorMessage));
                }

                outputFields.Append("</td></tr>");
            }
        }

        /// <summary>
        /// Error takes priority over warning, so a field with both flags gets the error class only.
        /// </summary>
        private string GenerateCellClass(SingleSpellFieldVM field)
        {
            if (field.HasError)
            {
                return @" class=""errorField""";
            }
            if (field.HasWarning)
            {
                return @" class=""warnField""";
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the session log to a temporary file and opens it in Notepad, or warns if no file
        /// could be created.
        /// </summary>
        public void OpenLog()
        {
            var filePath = Log.OutputLogToTempFile(_model.Session.Log);
            if (filePath == null)
            {
                MessageBox.Show("Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Process.Start("notepad.exe",filePath);
        }

        /// <summary>
        /// Pastes values into the current episode by matching each key to an input field's
        /// FriendlyName. Keys with no match are skipped, and a key count that differs from the
        /// value count pastes nothing.
        /// </summary>
        public void MagicPaste(string[] keys, string[] values)
        {
            if (keys.Length==values.Length)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    var field = _model.Session.CurrentEpisode.InputFields.FirstOrDefault(t => t.FriendlyName == keys[i]);
                    if (field != null)
                    {
                        field.Value = values[i];
                    }
                }
            }
            else
            {
                _model.Session.Log.Add(Log.GenerateLogString("Paste error: Number of columns and data values do not match "));
            }
        }
        /// <summary>
        /// Replays the last history entry. Episode entries come back through Undo_Callback, and the
        /// resulting value changes queue a regroup like any edit.
        /// </summary>
        public void Undo()
        {
            _undoHistory.Undo();
        }
        public void Redo()
        {
            _undoHistory.Redo();
        }

        /// <summary>
        /// The process manager decides whether this session may close and returns that answer.
        /// </summary>
        public bool Close()
        {
            return _processManager.CloseForProcess(_model.Session);
        }
    }
}
