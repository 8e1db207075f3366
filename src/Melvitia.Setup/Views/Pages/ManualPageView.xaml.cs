/*
 * Code-behind that only loads this page's XAML markup, with no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for ManualPageView.xaml
    /// </summary>
    public partial class ManualPageView : UserControl
    {
        public ManualPageView()
        {
            InitializeComponent();
        }
    }
}
