/*
 * Code-behind that only loads this page's XAML markup, adding no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for InitWizardPageView.xaml
    /// </summary>
    public partial class InitWizardPageView : UserControl
    {
        public InitWizardPageView()
        {
            InitializeComponent();
        }
    }
}
