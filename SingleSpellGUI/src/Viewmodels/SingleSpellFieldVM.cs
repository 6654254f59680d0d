using System;
using System.ComponentModel;
using GrouperSchemaReader.Models;

namespace SingleSpellGUI.Viewmodels
{
    /// <summary>
    /// One input or output value of the single spell screen; an array field has one of these per
    /// slot (Index from 0), a scalar has Index -1.
    /// </summary>
    public class SingleSpellFieldVM : INotifyPropertyChanged
    {
        public enum Format
        {
            Text,
            Currency,
            Date
        }

        private string _value;
        private string _description;
        private string _errorMessage;
        private bool _hasError;
        private bool _hasWarning;

        public SingleSpellFieldVM()
        {
            Index = -1;
            ArrayFormat = "{0} {1}";
        }

        /// <summary>
        /// Copies every setting and value of another field.
        /// </summary>
        public SingleSpellFieldVM(SingleSpellFieldVM other)
        {
            FieldName = other.FieldName;
            RdfName = other.RdfName;
            SingleSpellNameOveride = other.SingleSpellNameOveride;
            Index = other.Index;
            SortKey = other.SortKey;
            Section = other.Section;
            ValueFormat = other.ValueFormat;
            Required = other.Required;
            AutoCompleteEnabled = other.AutoCompleteEnabled;
            ArrayFormat = other.ArrayFormat;
            ForceCopy = other.ForceCopy;
            _value = other.Value;
            _description = other.Description;
            _errorMessage = other.ErrorMessage;
            _hasError = other.HasError;
            _hasWarning = other.HasWarning;
        }

        /// <summary>The schema (plugin-side) name.</summary>
        public string FieldName { get; set; }
        public string RdfName { get; set; }
        public string SingleSpellNameOveride { get; set; }
        public int Index { get; set; }
        public int SortKey { get; set; }
        public FieldOwner Section { get; set; }
        public Format ValueFormat { get; set; }
        public bool Required { get; set; }
        public bool AutoCompleteEnabled { get; set; }
        /// <summary>Formats the label of a slot from the name ({0}) and the 1-based index ({1}).</summary>
        public string ArrayFormat { get; set; }
        /// <summary>The value carries into new and cleared episodes unchanged.</summary>
        public bool ForceCopy { get; set; }

        /// <summary>
        /// The override when set, else the RDF name (the schema name when unmapped), formatted
        /// with the slot number for an array slot: "DIAG_01" for DIAG, "{0}_{1:00}" and Index 0.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                if (!string.IsNullOrEmpty(SingleSpellNameOveride)) return SingleSpellNameOveride;
                var name = string.IsNullOrEmpty(RdfName) ? FieldName : RdfName;
                return Index >= 0 ? string.Format(ArrayFormat, name, Index + 1) : name;
            }
        }

        /// <summary>Never null: a null set becomes "".</summary>
        public string Value
        {
            get { return _value; }
            set
            {
                var old = _value;
                _value = value ?? "";
                NotifyChanged("Value", old, _value);
            }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; NotifyChanged("Description"); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; NotifyChanged("ErrorMessage"); }
        }

        public bool HasError
        {
            get { return _hasError; }
            set { _hasError = value; NotifyChanged("HasError"); }
        }

        public bool HasWarning
        {
            get { return _hasWarning; }
            set { _hasWarning = value; NotifyChanged("HasWarning"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>Raised with the old and new value when a set value changes, for undo.</summary>
        public event EventHandler<PropertyValueChangedEventArgs> PropertyValueChanged;

        /// <summary>
        /// Raises PropertyChanged, and PropertyValueChanged when an old value is given that differs
        /// from newValue.
        /// </summary>
        public void NotifyChanged(string propertyName, object oldValue = null, object newValue = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            if (oldValue != null && !oldValue.Equals(newValue) && PropertyValueChanged != null)
                PropertyValueChanged(this, new PropertyValueChangedEventArgs(propertyName, oldValue, newValue));
        }
    }

    public class PropertyValueChangedEventArgs : PropertyChangedEventArgs
    {
        public PropertyValueChangedEventArgs(string propertyName, object oldValue, object newValue) : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }
}
