/*
 * Code-behind that only loads the page's XAML markup and adds nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for InstallSqlSrvPageView.xaml
    /// </summary>
    public partial class InstallSqlSrvPageView : UserControl
    {
        public InstallSqlSrvPageView()
        {
            InitializeComponent();
        }
    }
}
