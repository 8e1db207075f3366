/*
 * Code-behind that only loads this page view's XAML markup, with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for InstallManagerViewerPageView.xaml
    /// </summary>
    public partial class InstallManagerViewerPageView : UserControl
    {
        public InstallManagerViewerPageView()
        {
            InitializeComponent();
        }
    }
}
