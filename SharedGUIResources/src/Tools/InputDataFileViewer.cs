using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GrouperCSharpAPI.DataFileReader;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Reads a comma separated input file a page at a time, keeping only the records that match
    /// every column filter. With headers on, the first line is the header and not a record.
    /// </summary>
    public class InputDataFileViewer
    {
        /// <summary>
        /// Keeps records whose cell in ColumnIndex (0-based; a missing cell is blank) matches
        /// FilterRegex; ToMatch is the text the user typed.
        /// </summary>
        public class ColumnFilter
        {
            public int ColumnIndex { get; set; }
            public string ToMatch { get; set; }
            public Regex FilterRegex { get; set; }
        }

        private readonly CsvReader _csv = new CsvReader();
        private readonly List<ColumnFilter> _filters = new List<ColumnFilter>();
        private string _filePath;
        private bool _useHeaders;

        public void UseHeaders(bool useHeaders)
        {
            _useHeaders = useHeaders;
        }

        /// <summary>
        /// Fails when the file does not exist. Unless keepFilters, the filters set so far are
        /// dropped; restoreFilters (may be null) are then applied.
        /// </summary>
        public bool SetFile(string filePath, bool keepFilters, List<ColumnFilter> restoreFilters)
        {
            if (!File.Exists(filePath)) return false;
            _filePath = filePath;
            if (!keepFilters) _filters.Clear();
            if (restoreFilters != null) restoreFilters.ForEach(AddOrUpdateColumnFilter);
            return true;
        }

        /// <summary>
        /// The first line's cells (the header, or the first record without headers); null with no
        /// file.
        /// </summary>
        public IList<string> GetHeader()
        {
            return _filePath == null ? null : _csv.GetFileFields(_filePath).FirstOrDefault();
        }

        private IEnumerable<IList<string>> Records()
        {
            return _csv.GetFileFields(_filePath, _useHeaders ? 1 : 0).Where(r =>
                _filters.All(f => f.FilterRegex.IsMatch(f.ColumnIndex < r.Count ? r[f.ColumnIndex] : "")));
        }

        /// <summary>The number of records that pass the filters; 0 with no file.</summary>
        public int LineCount()
        {
            return _filePath == null ? 0 : Records().Count();
        }

        /// <summary>
        /// Gives up to count filtered records after skipping skip of them; false with no file.
        /// </summary>
        public bool FillBuffer(out List<InputFileLineVM> lines, int count, int skip)
        {
            lines = null;
            if (_filePath == null) return false;
            lines = Records().Skip(skip).Take(count).Select(r => new InputFileLineVM { Columns = r.ToArray() }).ToList();
            return true;
        }

        public IList<ColumnFilter> GetFilter()
        {
            return _filters.AsReadOnly();
        }

        /// <summary>Replaces any filter on the same column.</summary>
        public void AddOrUpdateColumnFilter(ColumnFilter filter)
        {
            _filters.RemoveAll(t => t.ColumnIndex == filter.ColumnIndex);
            _filters.Add(filter);
        }

        public void RemoveColumnFilter(ColumnFilter filter)
        {
            _filters.Remove(filter);
        }

        public void ClearFilter()
        {
            _filters.Clear();
        }
    }
}
