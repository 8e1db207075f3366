/*
 * Wizard page that lets the user start the bundled installers and the viewer by hand. Each command
 * runs one executable by a relative path, hides the main window while it runs and waits for it to
 * exit. The Back and Quit buttons are always visible on this page.
 */
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.Views.Pages;
using System.Diagnostics;

namespace Melvitia.Setup.VM.Pages {
    public class ManualPageVM : PageVMBase {
        public ManualPageVM(MainWindowVM mainWindowVM) : base(mainWindowVM) {
            View = new ManualPageView();
            View.DataContext = this;
            InitCmds();
        }

        public override bool MoveBackBtnVisible {
            get { return true; }
        }
        public override bool QuitBtnVisible {
            get { return true; }
        }

        public override string PageTitle {
            get { return LocalStr.Manuallyruninstallers; }
        }

        public RelayCommand MssqlCmd { get; private set; }
        public RelayCommand CdbCmd { get; private set; }
        public RelayCommand DbViewerCmd { get; private set; }

        private void InitCmds() {
            MssqlCmd = new RelayCommand(o => {
                Run(@"SQLEXPR2022x64_ExpressAdv_ENU\SETUP.exe");
            });
            CdbCmd = new RelayCommand(o => {
                Run(@"SYSTEM\MelvitiaDatabase.exe");
            });
            DbViewerCmd = new RelayCommand(o => {
                Run(@"SYSTEM\DBViewer.exe");
            });
        }

        /// <summary>
        /// Blocks the calling thread until the program exits. The finally block shows the window
        /// again even if the start fails, for example when the file is missing.
        /// </summary>
        private void Run(string filename) {
            mainWindowVM.Window.Hide();
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.FileName = filename;
                using (Process process = Process.Start(psi)) {
                    process.WaitForExit();
                }
            } finally {
                mainWindowVM.Window.Show();
            }
        }
    }
}
