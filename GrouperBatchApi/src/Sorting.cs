using System;
using System.Collections.Generic;

namespace GrouperBatchApi
{
    /// <summary>
    /// Receives the progress of a batch job or of one of its phases.
    /// </summary>
    public delegate void ProgressHandler(object sender, BatchGrouperProgressArgs e);

    public enum ErrorSeverity
    {
        /// <summary>A detail reported on the way, such as a line the reporting traced.</summary>
        Warning,
        /// <summary>The step failed.</summary>
        Error
    }

    /// <summary>
    /// One record being sorted: its line, its cleaned fields, its key values in key order, its input
    /// row number and the temporary file it was read from.
    /// </summary>
    public class Sorting
    {
        public string data;
        public string[] cleanedData;
        public List<SortItem> fields;
        public long row;
        public int fileno;
    }

    /// <summary>
    /// One key value of a record; items of the same key compare by that key's type.
    /// </summary>
    public abstract class SortItem
    {
        public abstract int CompareTo(SortItem other);
    }

    /// <summary>
    /// An "alpha" key value, compared ordinally.
    /// </summary>
    public class StringSortItem : SortItem
    {
        public readonly string value;

        public StringSortItem(string value)
        {
            this.value = value;
        }

        public override int CompareTo(SortItem other)
        {
            return String.CompareOrdinal(value, ((StringSortItem)other).value);
        }
    }

    /// <summary>
    /// A "numeric" key value, compared as a number.
    /// </summary>
    public class IntSortItem : SortItem
    {
        public readonly int value;

        public IntSortItem(int value)
        {
            this.value = value;
        }

        public override int CompareTo(SortItem other)
        {
            return value.CompareTo(((IntSortItem)other).value);
        }
    }
}
