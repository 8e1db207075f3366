/*
 * Hosts the wizard window: the constructor attaches a MainWindowVM before the XAML is initialized,
 * Window_Closing cancels every close attempt until IsClosingAllowed is set true, and Window_Loaded
 * removes the system-menu style bit from the native window so the title bar shows no system menu
 * or close button.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public bool IsClosingAllowed = false;
        private const int GWL_STYLE = -16;

        public MainWindow()
        {
            DataContext = new VM.MainWindowVM(this);
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !IsClosingAllowed;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        private const int WS_SYSMENU = 0x00080000;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            // Keeps every other style bit of the window; only WS_SYSMENU is cleared.
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU);
        }
    }
}
