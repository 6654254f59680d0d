/*
 * View model the About page binds to. It holds two observable row lists and the current session.
 * Both lists exist from construction, so the page can Add rows directly. Replacing a whole list
 * raises PropertyChanged so bindings pick up the new instance.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace About.Viewmodels {
   internal class AboutScreenVM : INotifyPropertyChanged {

      private ObservableCollection<AboutVersionItem> _grouperVersions;
      private ObservableCollection<AboutVersionItem> _grouperAlgorithms;

      public ObservableCollection<AboutVersionItem> GrouperVersions {
         get { return _grouperVersions; }
         set { _grouperVersions = value; NotifyChanged(nameof(GrouperVersions)); }
      }

      public ObservableCollection<AboutVersionItem> GrouperAlgorithms {
         get { return _grouperAlgorithms; }
         set { _grouperAlgorithms = value; NotifyChanged(nameof(GrouperAlgorithms)); }
      }

      public AboutSessionVM Session { get; set; }

      public AboutScreenVM() {
         _grouperAlgorithms = new ObservableCollection<AboutVersionItem>();
         _grouperVersions = new ObservableCollection<AboutVersionItem>();
      }

      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// The setters pass names explicitly, so the CallerMemberName default is not relied on.
      /// </summary>
      protected void NotifyChanged([CallerMemberName] string propertyName = "") {
         if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
   }
}
