using System.Windows;

namespace Melvitia.Setup
{
    /// <summary>
    /// Interaction logic for App.xaml: the setup starts with the language selector.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Only the language selector opens here; it creates and shows the main window itself.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new LanguageSelector().Show();
        }
    }
}
