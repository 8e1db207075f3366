using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Логика взаимодействия для FirewallRulesPageView.xaml
    /// </summary>
    public partial class FirewallRulesPageView : UserControl
    {
        public FirewallRulesPageView()
        {
            InitializeComponent();
        }
    }
}
