/*
 * Holds one label and value row for the About page. Each setter raises PropertyChanged with its
 * property name, so bound text refreshes when a row's values are reassigned.
 */
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace About.Viewmodels {
   internal class AboutVersionItem : INotifyPropertyChanged {
      private string _name;
      private string _value;

      public string Name {
         get { return _name; }
         set { _name = value; NotifyChanged(nameof(Name)); }
      }

      public string Value {
         get { return _value; }
         set { _value = value; NotifyChanged(nameof(Value)); }
      }

      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// Nothing is raised when no handler is subscribed.
      /// </summary>
      protected void NotifyChanged([CallerMemberName] string propertyName = "") {
         if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
   }
}
