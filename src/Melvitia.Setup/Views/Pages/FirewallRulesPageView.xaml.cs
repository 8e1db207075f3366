/*
 * Code-behind that only loads the page view's XAML markup and adds nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for FirewallRulesPageView.xaml
    /// </summary>
    public partial class FirewallRulesPageView : UserControl
    {
        public FirewallRulesPageView()
        {
            InitializeComponent();
        }
    }
}
