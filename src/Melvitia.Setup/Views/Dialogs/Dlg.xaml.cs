/*
 * Code-behind for the dialog view that sets the OK, Yes and No button captions from localized
 * strings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg.xaml
    /// </summary>
    public partial class Dlg : UserControl
    {
        public Dlg()
        {
            InitializeComponent();
            // Must come after InitializeComponent, which creates the named buttons.
            okBtn.Content = LocalStr.DLG_Ok;
            yesBtn.Content = LocalStr.DLG_Yes;
            noBtn.Content = LocalStr.DLG_No;
        }
    }
}
