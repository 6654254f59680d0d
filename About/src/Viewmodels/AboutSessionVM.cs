/*
 * Session view model for the About process, whose mode label is the localized About text.
 */
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System.Runtime.CompilerServices;

namespace About.Viewmodels {
   public class AboutSessionVM : BaseProcessVM {
      public override string ProcessMode => Strings.MainWindow_About;
   }
}
