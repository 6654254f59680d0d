/*
 * Carries one field as RdfReader reads it and raises PropertyChanged when its name or its column
 * is set, so bound editors refresh.
 */
using System.ComponentModel;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// A record definition field and its 1-based column in the input file.
    /// </summary>
    public class RdfFieldDefinition : INotifyPropertyChanged
    {
        private string _fieldName;
        private int _fieldNumber;

        public string FieldName
        {
            get { return _fieldName; }
            set { _fieldName = value; NotifyChanged("FieldName"); }
        }

        public int FieldNumber
        {
            get { return _fieldNumber; }
            // RdfReader stores -1 here for a blank column entry; every set raises the event, even
            // with an unchanged number.
            set { _fieldNumber = value; NotifyChanged("FieldNumber"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Private, so only the two setters above raise the event, each naming its property
        /// explicitly.
        /// </summary>
        private void NotifyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
