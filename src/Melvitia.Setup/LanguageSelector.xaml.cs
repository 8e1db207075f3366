/*
 * Window for picking the setup language; its view model receives the window, and the window
 * refuses to close until IsClosingAllowed is set to true.
 */
using System.ComponentModel;
using System.Windows;

namespace Melvitia.Setup
{
    /// <summary>
    /// Interaction logic for LanguageSelector.xaml
    /// </summary>
    public partial class LanguageSelector : Window
    {
        public bool IsClosingAllowed = false;

        public LanguageSelector()
        {
            DataContext = new VM.LanguageSelectorVM(this);
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !IsClosingAllowed;
        }
    }
}
