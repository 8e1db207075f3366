/*
 * Drives one wizard page that installs the database manager and viewer tools and then writes their
 * connection settings for the current Windows user. Two flags, installed and configured, are the
 * page's state; every setter re-raises notifications for the derived Can* properties and
 * CanMoveNext. OnEnter turns the flags into status texts and rebuilds the two Steps rows. Each
 * action runs through a BaseWorker subclass that receives this view model as its argument and sets
 * its flag on success. Configuration is offered only after installation, and RunAuto runs both
 * workers in that order without the UI.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using Melvitia.GUICompoment.MVVMCommon;
using System.ComponentModel;
using Melvitia.Setup.Common;
using System.Security.Principal;
using System.IO;
using System.ServiceProcess;
using Melvitia.Setup.Views.Pages;

namespace Melvitia.Setup.VM.Pages
{
    class InstallManagerViewerPageVM : WizardPageVM
    {
        /// <summary>
        /// Set to true only by InstallDbmDbvWorker after the installer exits with code 0; starts
        /// false, so the page always opens as not installed.
        /// </summary>
        bool isInstalledDbmDbv = false;
        string installDbmDbvTask = LocalStr.DBManagerandDBViewerinstallation;
        /// <summary>
        /// Null until OnEnter fills it from the flags; the configure text below follows the same
        /// rule.
        /// </summary>
        string installDbmDbvText = null;
        bool isDbmDbvConfigured = false;
        string dbmDbvConfiguredTask = LocalStr.ConfigureDBManagerandDBViewerconnectionparametersforcurrentwindowsuser;
        string dbmDbvConfiguredText = null;

        /// <summary>
        /// The view is created and bound here, so each page instance owns its own view; commands
        /// are built last because their predicates read state that must already exist.
        /// </summary>
        public InstallManagerViewerPageVM(MainWindowVM mainWindowVM) : base(mainWindowVM)
        {
            View = new InstallManagerViewerPageView();
            View.DataContext = this;
            InitCmds();
        }
        //--------------------------------------------------------------------
        public override string PageTitle
        {
            get
            {
                return LocalStr.InstallDatabaseManagerDatabaseandViewer;
            }
        }
        //--------------------------------------------------------------------
        public override bool CanMoveNext
        {
            // Both steps must have succeeded; each flag setter raises the notification for this
            // property, so the Next button is re-evaluated.
            get
            {
                return IsInstalledDbmDbv && IsDbmDbvConfigured;
            }
        }
        //--------------------------------------------------------------------
        public override void OnEnter()
        {
            try
            {
                if (!IsInstalledDbmDbv)
                {
                    InstallDbmDbvText = LocalStr.Waitingforinstall;
                    DbmDbvConfiguredText = LocalStr.WaitingforDBManagerDBViewerinstall;
                }
                else
                {
                    InstallDbmDbvText = LocalStr.Installed;
                    if (!IsDbmDbvConfigured)
                    {
                        DbmDbvConfiguredText = LocalStr.Waitingforconfigure;
                    }
                    else
                    {
                        DbmDbvConfiguredText = LocalStr.Configured;
                    }
                }
            }
            finally
            {
                Steps.Clear();
                Steps.Add(new StepInfo() { Task = InstallDbmDbvTask, Result = InstallDbmDbvText, SuccDone = IsInstalledDbmDbv });
                Steps.Add(new StepInfo() { Task = DbmDbvConfiguredTask, Result = DbmDbvConfiguredText, SuccDone = IsDbmDbvConfigured });
            }
        }
        //--------------------------------------------------------------------
        public void UpdateDependedProperties()
        {
            OnPropertyChanged("CanInstallDbmDbv");
            OnPropertyChanged("CanConfigureDbmDbv");
            OnPropertyChanged("CanMoveNext");
        }
        //--------------------------------------------------------------------
        public bool IsInstalledDbmDbv
        {
            get
            {
                return isInstalledDbmDbv;
            }
            set
            {
                isInstalledDbmDbv = value;
                OnPropertyChanged("IsInstalledDbmDbv");
                // Raising the dependents after the flag's own notification means bindings that
                // read them already see the new value.
                UpdateDependedProperties();                
            }
        }
        //--------------------------------------------------------------------
        public string InstallDbmDbvTask
        {
            get
            {
                return installDbmDbvTask;
            }
        }
        //--------------------------------------------------------------------
        public string InstallDbmDbvText
        {
            get
            {
                return installDbmDbvText;
            }
            set
            {
                installDbmDbvText = value;
                OnPropertyChanged("InstallDbmDbvText");
            }
        }
        //--------------------------------------------------------------------
        public bool CanInstallDbmDbv
        {
            get
            {
                // Installation is offered only once; after success this stays false, including on
                // a later OnEnter.
                return !IsInstalledDbmDbv;
            }
        }
        //--------------------------------------------------------------------
        public bool IsDbmDbvConfigured
        {
            get
            {
                return isDbmDbvConfigured;
            }
            set
            {
                isDbmDbvConfigured = value;
                OnPropertyChanged("IsDbmDbvConfigured");
                UpdateDependedProperties();
            }
        }
        //--------------------------------------------------------------------
        public string DbmDbvConfiguredTask
        {
            get
            {
                return dbmDbvConfiguredTask;
            }
        }
        //--------------------------------------------------------------------
        public string DbmDbvConfiguredText
        {
            get
            {
                return dbmDbvConfiguredText;
            }
            set
            {
                dbmDbvConfiguredText = value;
                OnPropertyChanged("DbmDbvConfiguredText");
            }
        }
        //--------------------------------------------------------------------
        public bool CanConfigureDbmDbv
        {
            get
            {
                // Example: installed=true and configured=false gives true; before install it is
                // false whatever the configured flag is.
                return IsInstalledDbmDbv && !IsDbmDbvConfigured;
            }
        }
        //--------------------------------------------------------------------
        #region InstallDbmDbvWorker class

        public class InstallDbmDbvWorker : BaseWorker
        {
            //--------------------------------------------------------------------
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                // The argument must be this page's view model; the async helper and RunAuto both
                // pass it in.
                InstallManagerViewerPageVM vm = (InstallManagerViewerPageVM)e.Argument;

                // The services are stopped before the installer is launched; this call never
                // throws, because each stop is wrapped on its own.
                StopAllCdbServices();

                ProcessStartInfo si = new ProcessStartInfo();
                si.CreateNoWindow = true;
                si.UseShellExecute = false;
                // The installer path is resolved under SetupRoot.HomeDir, so it depends on the
                // setup's home directory and not on the working directory.
                si.FileName = Path.Combine(SetupRoot.HomeDir, @"SYSTEM\MelvitiaDatabase.exe");
                si.WindowStyle = ProcessWindowStyle.Hidden;
                // Runs unattended with only the manager and viewer components and a desktop icon,
                // with no cancel or restart, in English; no window is shown because CreateNoWindow
                // is set and shell execute is off.
                si.Arguments = @"/silent /components=""installmanager,installviewer"" /tasks=""desktopicon"" /nocancel /norestart /lang=""en""";

                using (Process p = Process.Start(si))
                {
                    // Blocks the worker thread until the installer finishes, so the exit code is
                    // final when it is read.
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        // A nonzero exit code becomes an exception that carries the code, and the
                        // flag below is then never set.
                        throw new Exception(string.Format(LocalStr.FMT_InstallationwasnotcompletedExitcodeX1, p.ExitCode));
                    }
                }
                vm.IsInstalledDbmDbv = true;
            }
            //--------------------------------------------------------------------
            public static void StopAllCdbServices()
            {
                try
                {
                    ServiceHelper.StartStopService("dldbsoapsrv", "Datalogger database SOAP server service",
                        ServiceControlEnum.Stop);
                }
                catch
                {
                }
                try
                {
                    ServiceHelper.StartStopService("DldbAlarmNotifierService", "Datalogger Database Alarm Notifier service",
                        ServiceControlEnum.Stop);
                }
                catch
                {
                }
                try
                {
                    ServiceHelper.StartStopService("DataLinkSvc", "DataLink Service", ServiceControlEnum.Stop);
                }
                catch
                {
                }
                try
                {
                    ServiceHelper.StartStopService("SmsSenderService", "SMS Sender service",
                        ServiceControlEnum.Stop);
                }
                catch
                {
                }
                try
                {
                    ServiceHelper.StartStopService("EmailSenderService", "Email Sender service",
                        ServiceControlEnum.Stop);
                }
                catch
                {
                }
                try
                {
                    ServiceHelper.StartStopService("DldbWatchDogService", "Datalogger Database Watch Dog",
                        ServiceControlEnum.Stop);
                }
                catch
                {
                }
            }
        }
        //--------------------------------------------------------------------
        #endregion InstallDbmDbvWorker class
        //--------------------------------------------------------------------
        #region  ConfigureDbmDbvWorker class
        public class ConfigureDbmDbvWorker : BaseWorker
        {
            //--------------------------------------------------------------------
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                // Registry values are written under HKEY_CURRENT_USER in the 32-bit view, so they
                // apply only to the Windows user running setup.
                InstallManagerViewerPageVM vm = (InstallManagerViewerPageVM)e.Argument;
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    // CreateSubKey opens the key or creates it, so repeated runs overwrite the
                    // same values.
                    using (RegistryKey viewer = root.CreateSubKey(@"Software\MelvitiaLoggers\Database viewer\Dldb"))
                    {
                        viewer.SetValue("DriverID", "MSSQL", RegistryValueKind.String);
                        viewer.SetValue("Server", string.Format("{0},{1}", "127.0.0.1", vm.mainWindowVM.Parameters.InstanceInfo.Port), RegistryValueKind.String);
                        viewer.SetValue("OSAuthent", "No", RegistryValueKind.String);
                        viewer.SetValue("User_Name", "reader_extra", RegistryValueKind.String);
                        // The viewer logs in as reader_extra, and its stored password is the
                        // parameter passed through CommonHelper.EncDecConnParsRegistryPwd.
                        viewer.SetValue("Password", CommonHelper.EncDecConnParsRegistryPwd(vm.mainWindowVM.Parameters.ReaderExtraPwd), RegistryValueKind.String);
                        viewer.SetValue("Database", Consts.DATABASE, RegistryValueKind.String);
                    }
                    // The administration utility gets the same driver, server and database, but
                    // with user sa and no Password value written here.
                    using (RegistryKey manager = root.CreateSubKey(@"Software\MelvitiaLoggers\Database Administration Utility\Dldb"))
                    {
                        manager.SetValue("DriverID", "MSSQL", RegistryValueKind.String);
                        manager.SetValue("Server", string.Format("{0},{1}", "127.0.0.1", vm.mainWindowVM.Parameters.InstanceInfo.Port), RegistryValueKind.String);
                        manager.SetValue("OSAuthent", "No", RegistryValueKind.String);
                        manager.SetValue("User_Name", "sa", RegistryValueKind.String);
                        manager.SetValue("Database", Consts.DATABASE, RegistryValueKind.String);
                    }
                    using (RegistryKey manager = root.CreateSubKey(@"Software\MelvitiaLoggers\Database Administration Utility\Conf"))
                    {
                        // RememberConnPars is written under a separate Conf key, not next to the
                        // connection values.
                        manager.SetValue("RememberConnPars", "1", RegistryValueKind.String);
                    }
                }
                // Set only after every write succeeds; an exception before this line leaves the
                // page not configured and the command still enabled.
                vm.IsDbmDbvConfigured = true;
            }

        }
        //--------------------------------------------------------------------
        #endregion ConfigureDbmDbvWorker class
        //--------------------------------------------------------------------
        #region Commands

        public RelayCommand InstalDbmDbvCmd { get; private set; }
        public RelayCommand ConfigureDbmDbvCmd { get; private set; }
        //--------------------------------------------------------------------
        public void InitCmds()
        {
            // The second lambda is the can-execute check, so the button is disabled while the main
            // window is busy or after installation.
            InstalDbmDbvCmd = new RelayCommand
            (
                (o) =>
                {
                    // The worker is handed to the base class helper, which runs it asynchronously
                    // with this view model as its argument.
                    DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new InstallDbmDbvWorker());
                },
                (o) =>
                {
                    return !mainWindowVM.IsBusy && CanInstallDbmDbv;
                }
            );
            ConfigureDbmDbvCmd = new RelayCommand
            (
                (o) =>
                {
                    DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new ConfigureDbmDbvWorker());
                },
                (o) =>
                {
                    // Configuration is enabled only after a successful install and before it has
                    // been done once.
                    return !mainWindowVM.IsBusy && CanConfigureDbmDbv;
                }
            );

        }
        //--------------------------------------------------------------------
        #endregion  Commands
        //--------------------------------------------------------------------
        #region Automatic Run

        public override void RunAuto()
        {
            OnEnter();
            if (CanInstallDbmDbv)
            {
                // An installer failure throws out of RunAuto, so the configure step does not run.
                new InstallDbmDbvWorker().DoWorker(null, new DoWorkEventArgs(this));
                OnEnter();
            }
            // Stops before configuring if the install flag is still false, matching the rule in
            // CanConfigureDbmDbv.
            if (!IsInstalledDbmDbv)
                return;
            if (CanConfigureDbmDbv)
            {
                new ConfigureDbmDbvWorker().DoWorker(null, new DoWorkEventArgs(this));
                OnEnter();
            }
        }

        #endregion Automatic Run
    }
}
