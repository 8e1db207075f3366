/*
 * Code-behind of the continue-upgrade text view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Dialogs.TextViews
{
    /// <summary>
    /// Interaction logic for ContinueUpgradeTextView.xaml
    /// </summary>
    public partial class ContinueUpgradeTextView : UserControl
    {
        public ContinueUpgradeTextView()
        {
            InitializeComponent();
        }
    }
}
