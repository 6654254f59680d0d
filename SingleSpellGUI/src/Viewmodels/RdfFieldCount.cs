using System;
using System.ComponentModel;

namespace SingleSpellGUI.Viewmodels
{
    /// <summary>
    /// The number of slots shown for a mapped array field; changing Count adds or removes slots.
    /// </summary>
    public class RdfFieldCount : INotifyPropertyChanged
    {
        private int _count;

        /// <summary>Never below Min.</summary>
        public int Count
        {
            get { return _count; }
            set
            {
                _count = Math.Max(value, Min);
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Count"));
            }
        }

        public int Min { get; set; }
        /// <summary>The RDF (mapping) name of the field.</summary>
        public string FieldName { get; set; }
        public string Label { get; set; }
        public string Format { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
