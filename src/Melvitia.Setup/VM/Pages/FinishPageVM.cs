/*
 * Finishes the wizard. On entry it copies the shared success flag and builds a timestamped PDF
 * path in the user's Personal folder, under a subfolder named after the rebranded product. It then
 * calls GenReport for that path and shows any failure in an error dialog instead of letting it
 * escape. Two commands work on the result: one opens Explorer with the automatic report selected,
 * and the other writes an extra report to a path the user picks. SuccDone, ReportFile and
 * ReportFileOnly are set in OnEnter and only change when the page is entered again.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Melvitia.Exceptions;
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.Rebranding;
using Melvitia.Setup.VM.Dialogs;
using Melvitia.Setup.Views.Pages;
using Microsoft.Win32;

namespace Melvitia.Setup.VM.Pages
{
    internal partial class FinishPageVM : PageVMBase
    {
        private string text;
        private string reportFile = "";
        private string reportFileOnly;
        private bool succDone;

        /// <summary>
        /// The view is created and bound to this instance before the commands are built, so
        /// commands and properties are read through the same DataContext.
        /// </summary>
        public FinishPageVM(MainWindowVM mainWindowVM) : base(mainWindowVM)
        {
            View = new FinishPageView();
            View.DataContext = this;
            InitCmds();
        }

        /// <summary>
        /// This is the last page, so Quit is always offered.
        /// </summary>
        public override bool QuitBtnVisible => true;

        public override void OnEnter()
        {
            // Parameters is shared across the wizard pages, and FirewallRulesPageVM sets
            // SuccCompleted to true once all its rules check out. The value is captured here once
            // per entry and not refreshed while the page is showing.
            SuccDone = mainWindowVM.Parameters.SuccCompleted;
            DateTime dt = DateTime.Now;
            // The file name follows the pattern prefix_yyyy_MM_dd__HH-mm-ss.pdf. It uses a 24-hour
            // clock and hyphens in the time part, since colons are not allowed in Windows file
            // names. Each entry gets a new name, so re-entering the page creates a new report
            // rather than replacing one, unless both entries fall in the same second.
            ReportFileOnly = string.Format("{0}_{1}.pdf", Rebranding.Rebranding.Instance.Source.ReportFileNamePrefix, dt.ToString("yyyy_MM_dd__HH-mm-ss"));
            // Environment.SpecialFolder.Personal resolves to the user's Documents folder on
            // Windows, so the full path is Documents\CdbName\ReportFileOnly.
            ReportFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Rebranding.Rebranding.Instance.Source.CdbName, ReportFileOnly);
            // Every exception is caught so that a failed report never stops the final page from
            // showing. ReportFile is still assigned even when generation fails.
            try
            {
                GenReport(ReportFile);
            }
            catch (Exception ex)
            {
                // The dialog body is the short message, a blank line, then the full debug text
                // from ExcExplorer. The same composition is used in the save-as command below.
                string msg = ex.Message + Environment.NewLine + Environment.NewLine + new ExcExplorer(ex).FullDebug;
                mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.FailedtogeneratereportError, LocalStr.ErrorWithDoubleColon, msg);
            }
        }

        /// <summary>
        /// Deprecated. Was used before update to report in PDF.
        /// </summary>
        private void DeprecatedReport()
        {            
            Parameters pars = mainWindowVM.Parameters;

            var sb = new StringBuilder();
            if (pars.SuccCompleted)
            {
                sb.AppendLine("==================================");
                sb.AppendLine("PREPARATION SUCCESSFULLY COMPLETED");
                sb.AppendLine("==================================");
            }
            else
            {
                sb.AppendLine("==================");
                sb.AppendLine("PREPARATION FAILED");
                sb.AppendLine("==================");
            }
            sb.AppendLine();

            if (!pars.SuccCompleted)
            {
                sb.AppendLine("PROBLEM");
                sb.AppendLine("=======");
                sb.AppendLine(pars.ExcMsg);
                sb.AppendLine();
            }

            sb.AppendLine("PARTICULAR STEPS RESULTS");
            sb.AppendLine("========================");
            foreach (PageResult pr in pars.PageResults)
            {
                string prText = string.Format("{0} - {1}", pr.SuccDone ? "DONE" : "INTERRUPTED", pr.PageTitle);
                sb.AppendLine(prText);
                sb.AppendLine(new string('-', prText.Length));
                foreach (StepInfo si in pr.Steps)
                {
                    sb.AppendLine(string.Format("{0} - {1}", si.SuccDone ? "OK" : "FAILED", si.Task));
                    sb.Append("  state: ").AppendLine(si.Result);
                }
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine();

            StringBuilder sbConfigurationInfo = new StringBuilder();
            if (pars.CorrectCdbSqlServerInstanceFound)
            {
                sbConfigurationInfo.AppendLine("MSSQL Server");
                sbConfigurationInfo.AppendLine("--------------------------------------------------");
                sbConfigurationInfo.AppendLine(string.Format("Instance name: {0}", pars.InstanceInfo.Name));
                sbConfigurationInfo.AppendLine(string.Format("Listens at TCP port: {0}", pars.InstanceInfo.Port));
                sbConfigurationInfo.AppendLine(string.Format("Access by instance name from localhost: {0}", String.Format("{0}\\{1}", "127.0.0.1", pars.InstanceInfo.Name)));
                sbConfigurationInfo.AppendLine(string.Format("Direct access using port from localhost: {0}", String.Format("{0},{1}", "127.0.0.1", pars.InstanceInfo.Port)));
                if (!pars.SaPwdSetNotVerified)
                    sbConfigurationInfo.AppendLine("Database administrator user \"sa\" password was not set or created!");
                else
                    sbConfigurationInfo.AppendLine(string.Format("Database administrator user: {0} password: {1}{2}", "sa", pars.SaPwd, pars.SaPwdSetAndVerified ? "" : " ...not verified!"));
                sbConfigurationInfo.AppendLine();
            }

            if (pars.MelvitiaDatabaseFound)
            {
                sbConfigurationInfo.AppendLine("Database");
                sbConfigurationInfo.AppendLine("--------------------------------------------------");
                sbConfigurationInfo.AppendLine(string.Format("Database name: {0}", Consts.DATABASE));
                sbConfigurationInfo.AppendLine(string.Format("Readonly user: {0} password: {1}", "reader", pars.ReaderPwd));
                sbConfigurationInfo.AppendLine(string.Format("Read/restricted-write user: {0} password: {1}", "reader_extra", pars.ReaderExtraPwd));
                sbConfigurationInfo.AppendLine(string.Format("Read/write user: {0} password: {1}", "writer", pars.WriterPwd));
                sbConfigurationInfo.AppendLine();
            }

            if (pars.MelvitiaDatabaseFound)
            {
                sbConfigurationInfo.AppendLine(@"DB Manager connection parameters (from localhost)");
                sbConfigurationInfo.AppendLine("--------------------------------------------------");
                sbConfigurationInfo.AppendLine("Server type: Microsoft SQL Server 2005 (or higher)");
                sbConfigurationInfo.AppendLine(string.Format("Server name: {0}", String.Format("{0},{1}", "127.0.0.1", pars.InstanceInfo.Port)));
                sbConfigurationInfo.AppendLine("Authentication: SQL Server Authentication");
                sbConfigurationInfo.AppendLine(string.Format("User name: {0}", "sa"));
                sbConfigurationInfo.AppendLine(string.Format("Password: {0}", pars.SaPwd));
                sbConfigurationInfo.AppendLine(string.Format("Database: {0}", Consts.DATABASE));
                sbConfigurationInfo.AppendLine();

                sbConfigurationInfo.AppendLine(@"DB Viewer connection parameters (from localhost)");
                sbConfigurationInfo.AppendLine("--------------------------------------------------");
                sbConfigurationInfo.AppendLine("Server type: Microsoft SQL Server 2005 (or higher)");
                sbConfigurationInfo.AppendLine(string.Format("Server name: {0}", String.Format("{0},{1}", "127.0.0.1", pars.InstanceInfo.Port)));
                sbConfigurationInfo.AppendLine("Authentication: SQL Server Authentication");
                sbConfigurationInfo.AppendLine(string.Format("User name: {0}", "writer"));
                sbConfigurationInfo.AppendLine(string.Format("Password: {0}", pars.WriterPwd));
                sbConfigurationInfo.AppendLine(string.Format("Database: {0}", Consts.DATABASE));
                sbConfigurationInfo.AppendLine();

                sbConfigurationInfo.AppendLine("Connection parameters for programs which inserts data into database (from localhost)");
                sbConfigurationInfo.AppendLine("Program for Measuring systems, Program for Dataloggers, Melvitia Vision, SOAP Service, Datalink Service, Alarm Notifier Service");
                sbConfigurationInfo.AppendLine("--------------------------------------------------");
                sbConfigurationInfo.AppendLine("Server type: Microsoft SQL Server 2005 (or higher)");
                sbConfigurationInfo.AppendLine(string.Format("Server name: {0}", String.Format("{0},{1}", "127.0.0.1", pars.InstanceInfo.Port)));
                sbConfigurationInfo.AppendLine("Authentication: SQL Server Authentication");
                sbConfigurationInfo.AppendLine(string.Format("User name: {0}", "writer"));
                sbConfigurationInfo.AppendLine(string.Format("Password: {0}", pars.WriterPwd));
                sbConfigurationInfo.AppendLine(string.Format("Database: {0}", Consts.DATABASE));
                sbConfigurationInfo.AppendLine();
            }

            sbConfigurationInfo.AppendLine("Listening ports of services:");
            sbConfigurationInfo.AppendLine("--------------------------------------------------");
            if (pars.IsSoapSvcPrepared)
                sbConfigurationInfo.AppendLine(string.Format("SOAP Service listening port: {0}", pars.SoapSvcPort));
            if (pars.IsDatalinkSvcPrepared)
                sbConfigurationInfo.AppendLine(string.Format("Datalink Service listening port: {0}", pars.DatalinkSvcDevSrvPort));

            sb.Append(sbConfigurationInfo);
            Text = sb.ToString();
        }

        #region Hidden PROPs

        /// <summary>
        /// There is no page after this one, so Next is never enabled.
        /// </summary>
        public override bool CanMoveNext => false;

        /// <summary>
        /// The localized title is a format string, and the rebranded product name is inserted into
        /// it.
        /// </summary>
        public override string PageTitle => string.Format(LocalStr.FMT_X1oneclickinstallerfinalpage, Rebranding.Rebranding.Instance.Source.CdbName);

        /// <summary>
        /// The setter raises a change notification so that bound view elements pick up each new
        /// value.
        /// </summary>
        public string Text
        {
            get => text;
            set 
            {
                text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        /// <summary>
        /// Holds the full path of the report generated automatically in OnEnter, and
        /// OpenReportContainingFolder uses it. It starts as an empty string until the first
        /// OnEnter.
        /// </summary>
        public string ReportFile 
        { 
            get => reportFile;
            set
            {
                reportFile = value;
                OnPropertyChanged(nameof(ReportFile));
            } 
        }

        /// <summary>
        /// Holds the file name alone, without its folder, and is set together with ReportFile in
        /// OnEnter.
        /// </summary>
        public string ReportFileOnly
        {
            get => reportFileOnly;
            set
            {
                reportFileOnly = value;
                OnPropertyChanged(nameof(ReportFileOnly));
            }
        }

        #endregion

        #region CMDs

        public RelayCommand OpenFolderCmd { get; private set; }
        public RelayCommand GenReportCmd { get; private set; }

        /// <summary>
        /// Both commands are created with only an execute action, with no can-execute predicate
        /// passed.
        /// </summary>
        public void InitCmds()
        {
            OpenFolderCmd = new RelayCommand((o) => { OpenReportContainingFolder(); });
            GenReportCmd = new RelayCommand((o) => 
            {
                // Uses the WPF dialog from Microsoft.Win32, starting in the same Personal folder
                // used for the automatic report.
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Title = LocalStr.GeneratePDFreporttofile;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                sfd.Filter = LocalStr.DLG_FILTER_PDFfiles;
                sfd.FilterIndex = 1;
                // CheckFileExists is false so that new file names can be typed. OverwritePrompt is
                // false because existing files are rejected outright below instead of being
                // offered for overwrite.
                sfd.CheckFileExists = false;
                sfd.OverwritePrompt = false;
                // ShowDialog returns bool?, and only an explicit true counts as confirmation.
                // Cancel or closing the dialog gives false or null, and nothing happens.
                bool? res = sfd.ShowDialog();
                if(res == true)
                {
                    // Choosing an existing file only shows an information dialog naming that file,
                    // so a report is never written over an existing file.
                    if (System.IO.File.Exists(sfd.FileName))
                        mainWindowVM.ShowDialog(DlgTypeEnum.Information, LocalStr.SelectedFileAlreadyExistsCannotContinue, sfd.FileName);
                    else
                        try
                        {
                            GenReport(sfd.FileName);
                            // This runs only if GenReport did not throw. The /select switch makes
                            // Explorer open the folder with the new file highlighted, and the
                            // quotes keep paths that contain spaces intact.
                            System.Diagnostics.Process.Start("explorer.exe", String.Format("/select, \"{0}\"", sfd.FileName));                            
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message + Environment.NewLine + Environment.NewLine + new ExcExplorer(ex).FullDebug;
                            mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.FailedtogeneratereportError, LocalStr.ErrorWithDoubleColon, msg);                            
                        }
                }
            });
        }
        #endregion

        /// <summary>
        /// Points Explorer at the path computed in the last OnEnter, whether or not that report was
        /// actually written.
        /// </summary>
        public void OpenReportContainingFolder()
        {
            System.Diagnostics.Process.Start("explorer.exe", String.Format("/select, \"{0}\"", ReportFile));
        }

        /// <summary>
        /// Mirrors Parameters.SuccCompleted as captured in OnEnter, and raises a notification so
        /// the view can reflect success or failure.
        /// </summary>
        public bool SuccDone
        {
            get => succDone;
            set
            {
                succDone = value;
                OnPropertyChanged(nameof(SuccDone));
            }

        }
    }
}
