/*
 * Drives the wizard page that gets a local SQL Server instance named CDBSQLSERVER installed,
 * TCP/IP-configured, running and reachable with a known sa password. RecheckWorker is the status
 * probe. It resets the flags, walks four checks in order, stops at the first one that is not met
 * and rebuilds Steps for the view. The action workers (install, configure, start service) change
 * the machine, and RunAuto runs a fresh RecheckWorker after each of them, so its decisions come
 * from a new probe rather than from the action itself. The Can* properties are derived from those
 * flags and gate both the commands and the automatic path.
 */
using Melvitia.MelvitiaDatabase;
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.VM.Dialogs;
using Melvitia.Setup.Views.Pages;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Melvitia.Setup.VM.Pages {
    internal class InstallSqlSrvPageVM : WizardPageVM {
        #region === TASKS ===
        /// <summary>
        /// Re-probes the machine and fills the page state; the view model arrives as e.Argument.
        /// Each stage returns as soon as its condition fails, which leaves the later flags false
        /// and their texts at a waiting message. The finally block then turns whatever was reached
        /// into the Steps list. Example: an instance that exists with TCP ready but the service
        /// stopped gives Steps with SuccDone true, true, false, false.
        /// </summary>
        public class RecheckWorker : BaseWorker {
            private static readonly string WAITING_FOR_SQLSRV_INSTALL = LocalStr.WaitingforSQLServerinstallation;

            public override void DoWorker(object sender, System.ComponentModel.DoWorkEventArgs e) {
                InstallSqlSrvPageVM vm = (InstallSqlSrvPageVM)e.Argument;

                try {
                    #region === INITIALIZE PARAMETERS ===
                    // A password from the init parameters is copied only while no password has
                    // been set, so a password the user entered later is not overwritten by it.
                    if (vm.mainWindowVM.InitPars.IsSet && !vm.SaPwdWasSet) {
                        vm.SaPwd = vm.mainWindowVM.InitPars.SaPwd;
                        vm.SaPwdWasSet = true;
                    }

                    // Parameters and flags are reset before probing so an early return cannot
                    // leave results from an earlier run; the stages below set only what they
                    // actually confirm.
                    vm.mainWindowVM.Parameters.ClearParsAboutDb();

                    vm.sqlSrvInstanceDetectSuccPerformed = false;

                    vm.CdbInstanceFoundButNotSupported = false;

                    vm.is64bitOS = false;
                    vm.is64bitOSSuccPerformed = false;

                    vm.isSupportedOS = false;
                    vm.isSupportedOSSuccPerformed = false;

                    vm.IsCdbInstance = false;
                    vm.IsTcpConfigured = false;
                    vm.IsServiceRunning = false;
                    vm.IsSaPwdKnown = false;

                    // If instance enumeration fails, this run ends.
                    // sqlSrvInstanceDetectSuccPerformed stays false, which keeps CanInstallSqlSrv
                    // false, and all four texts show the failure.
                    try {
                        vm.InstanceInfos = MssqlHelper.GetInfoAboutAllLocalMssqlInstances();
                        vm.sqlSrvInstanceDetectSuccPerformed = true;
                    } catch (Exception ex) {
                        vm.mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.FailedtodetectinstalledSqlServer, ex.Message);
                        vm.CdbInstanceText =
                        vm.TcpConfiguredText =
                        vm.ServiceStateText =
                        vm.SaPwdKnownText = LocalStr.FailedtodetectinstalledSqlServer;
                        return;
                    }

                    vm.CdbInstanceText = 
                    vm.TcpConfiguredText = 
                    vm.ServiceStateText = 
                    vm.SaPwdKnownText = WAITING_FOR_SQLSRV_INSTALL;
                    #endregion


                    #region === 1 - SQL SERVER INSTANCE - Is already installed? ===
                    // Only an instance whose name matches CDBSQLSERVER, compared through ToUpper,
                    // counts; other instances are ignored here but still matter for port selection
                    // in ConfigureWorker.
                    vm.InstanceInfo = vm.InstanceInfos.FirstOrDefault(item => item.Name.ToUpper() == "CDBSQLSERVER");

                    // No matching instance, so check whether installation is possible at all. The
                    // OS checks run only on this branch, so is64bitOS stays false whenever an
                    // instance exists or the OS version is rejected.
                    if (vm.InstanceInfo == null) {
                        //--- Check OS version ---
                        try {
                            // Major version 10 or higher passes; a version such as 6.3 has Major 6
                            // and is rejected.
                            vm.isSupportedOS = Environment.OSVersion.Version.Major >= 10;
                            vm.isSupportedOSSuccPerformed = true;
                        } catch (Exception ex) {
                            vm.mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.FailedToDetectOSVersion, ex.Message);
                            vm.CdbInstanceText = LocalStr.FailedToDetectOSVersion;
                            return;
                        }

                        if (!vm.isSupportedOS) {
                            vm.mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.OsVersionNotSupported, LocalStr.OsVersionNotSupportedExplanation);
                            vm.CdbInstanceText = LocalStr.OsVersionNotSupported;
                            return;
                        }

                        //--- Check OS configuration -- SQL Server Express works only on 64-bit OS ---
                        try {
                            vm.is64bitOS = Environment.Is64BitOperatingSystem;
                            vm.is64bitOSSuccPerformed = true;
                        } catch (Exception ex) {
                            vm.mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.FailedToDetect64bitOS, ex.Message);
                            vm.CdbInstanceText = LocalStr.FailedToDetect64bitOS;
                            return;
                        }

                        if (!vm.is64bitOS) {
                            vm.mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.OSisNotX64, LocalStr.OSisNotX64explanation);
                            vm.CdbInstanceText = LocalStr.OSisNotX64;
                            return;
                        }

                        // All prerequisites are met. IsCdbInstance stays false, which together
                        // with is64bitOS lets CanInstallSqlSrv become true.
                        vm.CdbInstanceText = LocalStr.NotInstalled;
                        return;
                    }

                    //--- check version ---
                    if (!vm.InstanceInfo.VerInfo.SupportedByCDB) {
                        vm.CdbInstanceFoundButNotSupported = true;
                        vm.CdbInstanceText = LocalStr.Installedbutoldnotsupportedversion;
                        return;
                    }

                    //--- OK ---
                    vm.IsCdbInstance = true;
                    vm.CdbInstanceText = LocalStr.Installed;
                    // The instance is recorded in the shared parameters only after it has passed
                    // the version check.
                    vm.mainWindowVM.Parameters.CorrectCdbSqlServerInstanceFound = true;
                    vm.mainWindowVM.Parameters.InstanceInfo = vm.InstanceInfo;


                    //--- Set value of SA pwd to parameters (if is known from this wizard or pre-set in init file) ---
                    if (vm.SaPwdWasSet) {
                        // A password that is known but not yet tested is flagged as set but
                        // unverified; it is verified in stage 4, once TCP and the service are
                        // ready.
                        vm.mainWindowVM.Parameters.SaPwdSetNotVerified = true;
                        vm.mainWindowVM.Parameters.SaPwd = vm.SaPwd;
                    }
                    #endregion

                    #region === 2 - TCP SETTINGS - Is already configured? ===
                    // TCP counts as configured only when it is enabled, listens on all IPs, has
                    // PortType Normal and uses a port from SQLSERVER_POSSIBLE_PORTS. Failing any
                    // one of these enables ConfigureWorker, which writes these registry settings.
                    if (!vm.InstanceInfo.TcpEnabled || !vm.InstanceInfo.ListenOnAllIPs || vm.InstanceInfo.PortType != PortTypeEnum.Normal ||
                        !Consts.SQLSERVER_POSSIBLE_PORTS.Any(x => x == vm.InstanceInfo.Port)) {
                        vm.TcpConfiguredText = LocalStr.Notconfigured;
                        vm.ServiceStateText = vm.SaPwdKnownText = LocalStr.WaitingforSQLServerTCPIPconfiguration;
                        return;
                    } else {
                        vm.IsTcpConfigured = true;
                        vm.TcpConfiguredText = LocalStr.Configured;
                    }
                    #endregion

                    #region === 3 - SERVICE - Is started? ===
                    // This check is reached only when TCP passed, so a stopped service with bad
                    // TCP settings is reported as waiting for TCP configuration.
                    if (ServiceHelper.GetServiceState(vm.InstanceInfo.ServiceProgName) != ServiceStateEnum.Running) {
                        vm.ServiceStateText = LocalStr.Stopped;
                        vm.SaPwdKnownText = LocalStr.WaitingforSqlServerservicerunning;
                        return;
                    } else {
                        vm.IsServiceRunning = true;
                        vm.ServiceStateText = LocalStr.Running;
                    }
                    #endregion

                    #region === 4 - SA PASSWORD - Is already set? ===
                    // Without a password the connection test cannot run; the three earlier flags
                    // are set at this point, so CanSetSaPwd becomes true.
                    if (!vm.SaPwdWasSet) {
                        vm.IsSaPwdKnown = false;
                        vm.SaPwdKnownText = LocalStr.Notsetyet;
                        return;
                    }

                    // Connects to the loopback address with SQL authentication. The "host,port"
                    // form targets the configured port directly, so success also shows that the
                    // TCP settings work.
                    ConnPars connPars = new ConnPars() { ServerType = ServerTypeEnum.SqlServer, OSAuth = false, Server = $"127.0.0.1,{vm.InstanceInfo.Port}", User = "sa", Password = vm.SaPwd };
                    CheckConnectionToSqlServerResultEnum result = new Cdb(connPars).CheckConnectionToSqlServer();

                    if (result == CheckConnectionToSqlServerResultEnum.Ok) {
                        vm.IsSaPwdKnown = true;
                        // On success, two connection sets are stored: ConnParsSaNoDb without a
                        // database, and ConnParsSa, a clone with Database set to Consts.DATABASE.
                        vm.mainWindowVM.Parameters.SaPwdSetAndVerified = true;
                        vm.mainWindowVM.Parameters.ConnParsSaNoDb = connPars;
                        vm.mainWindowVM.Parameters.ConnParsSa = connPars.Clone();
                        vm.mainWindowVM.Parameters.ConnParsSa.Database = Consts.DATABASE;
                    }

                    // Only Ok sets IsSaPwdKnown; every other result leaves it false and only
                    // explains why. An unexpected result throws, but the finally block still
                    // rebuilds Steps.
                    switch (result) {
                        case CheckConnectionToSqlServerResultEnum.Ok:
                            vm.SaPwdKnownText = LocalStr.OKcanconnecttoserver;
                            break;
                        case CheckConnectionToSqlServerResultEnum.CannotCreateOrUpdate:
                            vm.SaPwdKnownText = LocalStr.OldnotsupportedSqlServer;
                            break;
                        case CheckConnectionToSqlServerResultEnum.NotAuthorized:
                            vm.SaPwdKnownText = LocalStr.Unabletologin;
                            break;
                        case CheckConnectionToSqlServerResultEnum.NotAvailable:
                            vm.SaPwdKnownText = LocalStr.Sqlserverisunreachable;
                            break;
                        default:
                            throw new Exception("Error: Check connection to sql server: unexpected result.");
                    }
                    #endregion
                } finally {
                    #region === STEPS ===
                    // Runs on every exit path, including the early returns and exceptions, so the
                    // view lists all four steps with their current text and success flag.
                    vm.Steps.Clear();
                    vm.Steps.Add(new StepInfo() { Task = vm.CdbInstanceTask, Result = vm.CdbInstanceText, SuccDone = vm.IsCdbInstance });
                    vm.Steps.Add(new StepInfo() { Task = vm.TcpConfiguredTask, Result = vm.TcpConfiguredText, SuccDone = vm.IsTcpConfigured });
                    vm.Steps.Add(new StepInfo() { Task = vm.ServiceStateTask, Result = vm.ServiceStateText, SuccDone = vm.IsServiceRunning });
                    vm.Steps.Add(new StepInfo() { Task = vm.SaPwdKnownTask, Result = vm.SaPwdKnownText, SuccDone = vm.IsSaPwdKnown });
                    #endregion
                }
            }
        }

        /// <summary>
        /// Runs the bundled SQL Server Express setup with no window, using its configuration file
        /// and the sa password, and captures its output. A nonzero exit code becomes an exception.
        /// The paths are relative, so they resolve against the process working directory.
        /// </summary>
        public class InstallMssqlServerWorker : BaseWorker {
            public string Output { get; protected set; }
            public string Error { get; protected set; }
            public int ExitCode { get; protected set; }

            /// <summary>
            /// Resets the captured results so that a reused worker does not report output from a
            /// previous run.
            /// </summary>
            protected override void ClearResults() {
                base.ClearResults();
                Output = "";
                Error = "";
                ExitCode = 0;
            }

            /// <summary>
            /// Quotes one argument by the Windows command-line parsing rules. Backslashes are
            /// literal unless they precede a quote. A run of n backslashes before an embedded quote
            /// becomes 2n+1, which escapes the quote. A trailing run becomes 2n, so the closing
            /// quote stays unescaped. Examples: a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\",
            /// and null gives an empty quoted argument.
            /// </summary>
            private static string QuoteArgument(string value) {
                StringBuilder sb = new StringBuilder("\"");
                int backslashes = 0;
                // Backslashes are only counted until the next character decides how many of them
                // must be written.
                foreach (char c in value ?? "") {
                    if (c == '\\') {
                        backslashes++;
                        continue;
                    }
                    if (c == '"') {
                        sb.Append('\\', backslashes * 2 + 1);
                    } else {
                        sb.Append('\\', backslashes);
                    }
                    sb.Append(c);
                    backslashes = 0;
                }
                sb.Append('\\', backslashes * 2).Append('"');
                return sb.ToString();
            }

            public override void DoWorker(object sender, System.ComponentModel.DoWorkEventArgs e) {
                const string INSTALLER_FOLDER_NAME = "SQLEXPR2022x64_ExpressAdv_ENU";
                const string INSTALLER_CONFIG_FILE_NAME = "ConfigurationFile.ini";

                InstallSqlSrvPageVM vm = (InstallSqlSrvPageVM)e.Argument;


                //--- INSTALLATION ITSELF ---
                using (Process process = Process.Start(new ProcessStartInfo() {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = Path.Combine(INSTALLER_FOLDER_NAME, "SETUP.exe"),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"/ConfigurationFile=\"{Path.Combine(INSTALLER_FOLDER_NAME, INSTALLER_CONFIG_FILE_NAME)}\" /SAPWD={QuoteArgument(vm.SaPwd)}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                })) {
                    // Standard error is drained asynchronously while standard output is read to
                    // the end. Reading both synchronously could block if the child filled the
                    // error pipe while this side waited on output.
                    System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                    Output = process.StandardOutput.ReadToEnd();
                    Error = error.Result;
                    process.WaitForExit();
                    ExitCode = process.ExitCode;
                }

                //--- OK? ---
                if (ExitCode != 0) {
                    StringBuilder sb = new StringBuilder();
                    if (Output != "") {
                        sb.AppendLine().Append(Output);
                    } else if (Error != "") {
                        sb.AppendLine().Append(Error);
                    }
                    throw new Exception(string.Format(LocalStr.FMT_InstallationwasnotcompletedExitcodeX1AditionalinfoX2, ExitCode, sb.ToString()));
                }
            }
        }

        /// <summary>
        /// Enables TCP/IP for the instance by editing its registry settings while the service is
        /// stopped, then starts the service again so that it picks up the new network settings.
        /// </summary>
        public class ConfigureWorker : BaseWorker {
            public override void DoWorker(object sender, System.ComponentModel.DoWorkEventArgs e) {
                InstallSqlSrvPageVM vm = (InstallSqlSrvPageVM)e.Argument;

                //--- Stop service ---
                ServiceHelper.StartStopService(vm.InstanceInfo.ServiceProgName, "SQL Server", ServiceControlEnum.Stop);

                // The registry view follows the instance's bitness, so the keys of a 32-bit
                // instance are read from the 32-bit view.
                using (RegistryKey rk64bit = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vm.InstanceInfo.Is64Bit ? RegistryView.Registry64 : RegistryView.Registry32)) {
                    //--- enable TCP/IP ---
                    using (RegistryKey instanceTcpKey = rk64bit.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{vm.InstanceInfo.RegKeyName}\MSSQLServer\SuperSocketNetLib\Tcp", true)) {
                        instanceTcpKey.SetValue("Enabled", 1);
                        instanceTcpKey.SetValue("ListenOnAllIPs", 1);
                    }

                    //--- Port/Dynamic Port - set new port, if the current port is invalid, delete dynamic port ---
                    using (RegistryKey instanceTcpIpAllKey = rk64bit.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{vm.InstanceInfo.RegKeyName}\MSSQLServer\SuperSocketNetLib\Tcp\IPAll", true)) {
                        // Clearing TcpDynamicPorts turns off the dynamic port, so the fixed
                        // TcpPort written below applies.
                        instanceTcpIpAllKey.SetValue("TcpDynamicPorts", "");

                        // The current port is kept only if it is in SQLSERVER_POSSIBLE_PORTS, is
                        // not used by another local instance and is not among the active TCP
                        // listeners.
                        int port = vm.InstanceInfo.Port;
                        bool portIsOk = Consts.SQLSERVER_POSSIBLE_PORTS.Any(x => x == port);
                        if (portIsOk) {
                            portIsOk = !vm.InstanceInfos.Any(item => item.Port == port && item != vm.InstanceInfo);  //is not same port assigned to another instance
                        }
                        if (portIsOk) {
                            portIsOk = !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(item => item.Port == port);  //is not same port occuppied by some application
                        }


                        // Otherwise CommonHelper.GetAvailPort picks a replacement from the allowed
                        // ports minus those of other instances; for example, allowed {A,B,C} with
                        // another instance on B leaves {A,C} as candidates.
                        if (!portIsOk) {
                            int[] otherSqlSrvsPorts = vm.InstanceInfos.Where(x => x != vm.InstanceInfo).Select(x => x.Port).ToArray();
                            int[] availPorts = Consts.SQLSERVER_POSSIBLE_PORTS.Where(x => !otherSqlSrvsPorts.Any(y => y == x)).ToArray();
                            port = CommonHelper.GetAvailPort(availPorts);
                        }

                        instanceTcpIpAllKey.SetValue("TcpPort", port.ToString(), RegistryValueKind.String);
                    }
                }

                //--- Start service ---
                ServiceHelper.StartStopService(vm.InstanceInfo.ServiceProgName, "SQL Server", ServiceControlEnum.Start);
            }
        }

        /// <summary>
        /// Starts the instance's service; offered when detection found TCP configured but the
        /// service not running.
        /// </summary>
        public class StartServiceWorker : BaseWorker {
            public override void DoWorker(object sender, System.ComponentModel.DoWorkEventArgs e) {
                InstallSqlSrvPageVM vm = (InstallSqlSrvPageVM)e.Argument;
                ServiceHelper.StartStopService(vm.InstanceInfo.ServiceProgName, "SQL Server", ServiceControlEnum.Start);
            }
        }

        /// <summary>
        /// Labels for the four steps, paired with the matching *Text results in the Steps list that
        /// RecheckWorker builds.
        /// </summary>
        public string cdbInstanceTask = LocalStr.SQLServerinstanceCDBSQLSERVER;
        public string tcpConfiguredTask = LocalStr.CDBSQLSERVERSQLServerTCPIPconfiguration;
        public string serviceStateTask = LocalStr.SQLServerservicestate;
        public string saPwdKnownTask = LocalStr.Systemadministratoraccountsapassword;
        #endregion

        /// <summary>
        /// Creates and binds the page's view, then builds its commands.
        /// </summary>
        public InstallSqlSrvPageVM(MainWindowVM mainWindowVM) : base(mainWindowVM) {
            View = new InstallSqlSrvPageView();
            View.DataContext = this;
            InitCmds();
        }

        public override string PageTitle {
            get { return LocalStr.InstallMicrosoftSQLServer; }
        }
        /// <summary>
        /// Next is allowed only when all four stages passed in the latest recheck.
        /// </summary>
        public override bool CanMoveNext {
            get {
                return IsCdbInstance && isTcpConfigured && IsServiceRunning && IsSaPwdKnown;
            }
        }

        /// <summary>
        /// Entering the page, and the Refresh command, start a new RecheckWorker run through
        /// DoAsynchBaseWorkerCompleted.
        /// </summary>
        public override void OnEnter() {
            DoAsynchBaseWorkerCompleted(new RecheckWorker());
        }

        /// <summary>
        /// The Can* properties are computed and have no setters, so each flag setter calls this
        /// method to tell bindings and command state that they may have changed.
        /// </summary>
        public void UpdateDependedProperties() {
            OnPropertyChanged(nameof(CanInstallSqlSrv));
            OnPropertyChanged(nameof(CanConfigureTcp));
            OnPropertyChanged(nameof(CanSetSaPwd));
            OnPropertyChanged(nameof(CanStartService));
            OnPropertyChanged(nameof(CanMoveNext));
        }

        //------

        private bool sqlSrvInstanceDetectSuccPerformed;

        /// <summary>
        /// Set only on the no-instance branch of RecheckWorker; the *SuccPerformed fields tell a
        /// failed check apart from a negative result.
        /// </summary>
        private bool is64bitOS;
        private bool is64bitOSSuccPerformed;

        private bool isSupportedOS;
        private bool isSupportedOSSuccPerformed;

        #region === SQL Server instance - is already installed?  ===
        private bool isCdbInstance;
        private string cdbInstanceText;

        private bool cdbInstanceFoundButNotSupported;

        public bool IsCdbInstance {
            get { return isCdbInstance; }
            set {
                isCdbInstance = value;
                OnPropertyChanged(nameof(IsCdbInstance));
                UpdateDependedProperties();
            }
        }
        public string CdbInstanceTask {
            get { return cdbInstanceTask; }
        }
        public string CdbInstanceText {
            get { return cdbInstanceText; }
            set {
                cdbInstanceText = value;
                OnPropertyChanged(nameof(CdbInstanceText));
            }
        }

        /// <summary>
        /// Installation is offered only when enumeration worked, no usable or outdated CDBSQLSERVER
        /// instance exists and the OS is 64-bit. An unsupported OS version also blocks it, because
        /// RecheckWorker returns before the 64-bit check and leaves is64bitOS false.
        /// </summary>
        public bool CanInstallSqlSrv {
            get { return !IsCdbInstance && sqlSrvInstanceDetectSuccPerformed && !CdbInstanceFoundButNotSupported && is64bitOS && is64bitOSSuccPerformed; }
        }

        public bool CdbInstanceFoundButNotSupported {
            get { return cdbInstanceFoundButNotSupported; }
            set {
                cdbInstanceFoundButNotSupported = value;
                OnPropertyChanged(nameof(CdbInstanceFoundButNotSupported));
                UpdateDependedProperties();
            }
        }

        /// <summary>
        /// InstanceInfo is the matching CDBSQLSERVER entry, or null when none exists. InstanceInfos
        /// holds every local instance, and ConfigureWorker also uses it to avoid their ports.
        /// ConfigureWorker and StartServiceWorker dereference InstanceInfo, and their Can* gates
        /// require IsCdbInstance.
        /// </summary>
        public MssqlInstanceInfo InstanceInfo { get; set; }
        public List<MssqlInstanceInfo> InstanceInfos { get; set; }
        #endregion

        #region === TCP settings - is already configured? ===
        private bool isTcpConfigured;
        private string tcpConfiguredText;

        public bool IsTcpConfigured {
            get { return isTcpConfigured; }
            set {
                isTcpConfigured = value;
                OnPropertyChanged(nameof(IsTcpConfigured));
                UpdateDependedProperties();
            }
        }
        public string TcpConfiguredTask {
            get { return tcpConfiguredTask; }
        }
        public string TcpConfiguredText {
            get { return tcpConfiguredText; }
            set {
                tcpConfiguredText = value;
                OnPropertyChanged(nameof(TcpConfiguredText));
            }
        }

        /// <summary>
        /// Each later stage requires the earlier ones, in the same order in which RecheckWorker
        /// checks them.
        /// </summary>
        public bool CanConfigureTcp {
            get { return IsCdbInstance && !IsTcpConfigured; }
        }
        #endregion

        #region === Service - is started? ===
        private bool isServiceRunning;
        private string serviceStateText;

        public bool IsServiceRunning {
            get { return isServiceRunning; }
            set {
                isServiceRunning = value;
                OnPropertyChanged(nameof(IsServiceRunning));
                UpdateDependedProperties();
            }
        }
        public string ServiceStateTask {
            get { return serviceStateTask; }
        }
        public string ServiceStateText {
            get { return serviceStateText; }
            set {
                serviceStateText = value;
                OnPropertyChanged(nameof(ServiceStateText));
            }
        }

        public bool CanStartService {
            get { return IsCdbInstance && IsTcpConfigured && !isServiceRunning; }
        }
        #endregion

        #region === SA password - is already set? ===
        private bool isSaPwdKnown;
        private string saPwdKnownText;
        private string saPwd;
        private bool saPwdWasSet;

        public bool IsSaPwdKnown {
            get { return isSaPwdKnown; }
            set {
                isSaPwdKnown = value;
                OnPropertyChanged(nameof(IsSaPwdKnown));
                UpdateDependedProperties();
            }
        }
        public string SaPwdKnownTask {
            get { return saPwdKnownTask; }
        }
        public string SaPwdKnownText {
            get { return saPwdKnownText; }
            set {
                saPwdKnownText = value;
                OnPropertyChanged(nameof(SaPwdKnownText));
            }
        }

        public bool CanSetSaPwd {
            get { return IsCdbInstance && IsTcpConfigured && IsServiceRunning && !isSaPwdKnown; }
        }
        /// <summary>
        /// SaPwd and SaPwdWasSet raise no change notification. SaPwdWasSet means a password was
        /// supplied, not that it works; IsSaPwdKnown reports that after a successful connection.
        /// </summary>
        public string SaPwd {
            get { return saPwd; }
            set { saPwd = value; }
        }
        public bool SaPwdWasSet {
            get { return saPwdWasSet; }
            set { saPwdWasSet = value; }
        }
        #endregion

        public RelayCommand RefreshCmd { get; private set; }
        public RelayCommand InstallSqlSrvCmd { get; private set; }
        public RelayCommand ConfigureTcpCmd { get; private set; }
        public RelayCommand StartServiceCmd { get; private set; }
        public RelayCommand SetSaPwdCmd { get; private set; }

        /// <summary>
        /// Every command is disabled while mainWindowVM.IsBusy, and each action command also needs
        /// its Can* property.
        /// </summary>
        private void InitCmds() {
            RefreshCmd = new RelayCommand(o => {                
                OnEnter();
            }, o => !mainWindowVM.IsBusy);

            // Installation needs an sa password first; if the dialog is cancelled, SaPwdWasSet
            // stays false and nothing is installed.
            InstallSqlSrvCmd = new RelayCommand(o => {
                if (!SaPwdWasSet) {
                    SetSaPwd();
                }

                if (SaPwdWasSet) {
                    DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new InstallMssqlServerWorker());                    
                }
            }, o => !mainWindowVM.IsBusy && CanInstallSqlSrv);

            ConfigureTcpCmd = new RelayCommand(o => {
                DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new ConfigureWorker());
            }, o => !mainWindowVM.IsBusy && CanConfigureTcp);

            StartServiceCmd = new RelayCommand(o => {
                DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new StartServiceWorker());
            }, o => !mainWindowVM.IsBusy && CanStartService);

            // The dialog runs synchronously here, so the busy counter is raised by hand. The
            // finally block reruns OnEnter to test the new password before releasing the counter,
            // even if the dialog throws.
            SetSaPwdCmd = new RelayCommand(o => {
                mainWindowVM.IncBusyCounter();
                try {
                    SetSaPwd();
                } finally {
                    OnEnter();
                    mainWindowVM.DecBusyCounter();
                }
            }, o => !mainWindowVM.IsBusy && CanSetSaPwd);
        }

        /// <summary>
        /// The dialog starts with the current SaPwd. Cancelling clears SaPwdWasSet even when a
        /// password was set earlier, so the next recheck treats the password as not set, or reloads
        /// it from the init parameters.
        /// </summary>
        private void SetSaPwd() {
            string pwd;
            if (mainWindowVM.ShowPasswordDialog(SaPwd, "sa", LocalStr.databaseadministrator, out pwd)) {
                SaPwd = pwd;
                SaPwdWasSet = true;
            } else {
                SaPwdWasSet = false;
            }
        }

        /// <summary>
        /// Automatic path that runs the same workers synchronously in stage order and rechecks
        /// after each action, so the next decision uses fresh flags. Dialogs go through the
        /// application dispatcher with Invoke, which waits for them to close. If the password
        /// dialog is cancelled, installation is skipped, IsCdbInstance stays false and the later
        /// stages are not attempted.
        /// </summary>
        public override void RunAuto() {
            new RecheckWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
            if (CanInstallSqlSrv) {
                if (!SaPwdWasSet) {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => {
                        SetSaPwd();
                    }));
                }
                if (SaPwdWasSet) {
                    new InstallMssqlServerWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                    new RecheckWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                }
            }

            if (IsCdbInstance) {
                if (CanConfigureTcp) {
                    new ConfigureWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                    new RecheckWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                }

                // Each later stage is attempted only if the recheck after the previous action
                // confirmed the stage before it.
                if (isTcpConfigured) {
                    if (CanStartService) {
                        new StartServiceWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                        new RecheckWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                    }

                    if (IsServiceRunning) {
                        if (CanSetSaPwd) {
                            bool ask = true;
                            // Repeats until the password connects or the user answers No. The
                            // question includes SaPwdKnownText from the last recheck, so the user
                            // sees why the connection failed.
                            while (!IsSaPwdKnown && ask) {
                                ask = mainWindowVM.ShowDialog(
                                            DlgTypeEnum.Question,
                                            LocalStr.SQLServerisinstalledbutitisunabletoconnectusingsaDoyouwanttoreenterthepasswordforsa,
                                            string.Format(new StringBuilder().AppendLine(LocalStr.FMT_DetectionresultX1).AppendLine().Append(LocalStr.ChoosingNowillinterruptinstallationInstallercannotcontinuewithoutcorrectsapassword).ToString(),
                                            SaPwdKnownText)) == DlgReturnEnum.Yes;
                                if (ask) {
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => {
                                        SetSaPwd();
                                    }));
                                    new RecheckWorker().DoWorker(null, new System.ComponentModel.DoWorkEventArgs(this));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
