/*
 * Code-behind that only loads this page view's XAML markup, with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for ConfigureServicesPageView.xaml
    /// </summary>
    public partial class ConfigureServicesPageView : UserControl
    {
        public ConfigureServicesPageView()
        {
            InitializeComponent();
        }
    }
}
