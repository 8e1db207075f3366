using System.Windows.Controls;

namespace Melvitia.Setup.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EnterPwdDlg.xaml
    /// </summary>
    public partial class EnterPwdDlg : UserControl
    {
        public EnterPwdDlg()
        {
            InitializeComponent();
        }
    }
}
