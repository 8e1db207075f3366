/*
 * Drives a setup wizard page that checks and, on request, configures three Windows services: a
 * SOAP server, a Datalink service and an alarm notifier. It reads and writes their settings under
 * HKLM in the 32-bit registry view. The view model holds a prepared flag, a status text and
 * derived Can* properties for each service, and nested worker classes do the registry and
 * service-control work on the view model passed to them as DoWorkEventArgs.Argument. CheckerWorker
 * rebuilds all of that state from scratch, while each configure worker stops its service, writes
 * its settings and starts it again. The services form a strict chain: Datalink waits for SOAP, the
 * alarm notifier waits for both, and the page can only advance once all three are prepared.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

using Microsoft.Win32;

using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.Views.Pages;
using System.IO;

namespace Melvitia.Setup.VM.Pages
{
    /// <summary>
    /// Only the workers set the prepared flags and status texts; the view binds to them, and the
    /// commands use them to decide which configuration step may run next.
    /// </summary>
    class ConfigureServicesPageVM : WizardPageVM
    {
        public ConfigureServicesPageVM(MainWindowVM mainWindowVM)
            : base(mainWindowVM)
        {
            // Setting the new view's DataContext to this instance makes its bindings resolve
            // against the properties and commands declared below.
            this.View = new ConfigureServicesPageView();
            this.View.DataContext = this;

            InitCmds();
        }

        public override string PageTitle
        {
            get
            {
                return LocalStr.ConfigureSOAPServiceAlarmNotifierServiceAndDatalinkService;
            }
        }

        #region logika

        public override bool CanMoveNext
        {
            get
            {
                // All three services must be prepared, not just the last one in the chain, before
                // the wizard may move on.
                return IsSoapSrvPrepared && IsDatalinkSvcPrepared && IsAlrmNtfrSvcPrepared;
            }
        }

        public override void OnEnter()
        {
            // Each entry to the page runs the full check again instead of trusting flags left from
            // an earlier visit, so the state always comes from the registry and the service
            // manager; RefreshCmd calls this too.
            DoAsynchBaseWorkerCompleted(new CheckerWorker());
        }

        /// <summary>
        /// The Can* properties and CanMoveNext are computed and have no setters, so they only raise
        /// change notifications through this method, which each Is*Prepared setter calls.
        /// </summary>
        public void UpdateDependedProperties()
        {
            OnPropertyChanged("CanPrepareSoapSrv");
            OnPropertyChanged("CanPrepareAlrmNtfrSvc");
            OnPropertyChanged("CanPrepareDatalinkSvc");
            OnPropertyChanged("CanMoveNext");
        }

        private bool isSoapSrvPrepared;
        public bool IsSoapSrvPrepared
        {
            get { return isSoapSrvPrepared; }
            set 
            {
                // The flag's own notification goes out first, then the dependent properties, so
                // listeners see the new value when they re-read the Can* properties.
                isSoapSrvPrepared = value; 
                OnPropertyChanged("IsSoapSrvPrepared");
                UpdateDependedProperties();
            }
        }

        /// <summary>
        /// Task captions are fixed from LocalStr when the instance is built and never change;
        /// CheckerWorker uses them as the Task of each StepInfo it adds.
        /// </summary>
        private string soapSrvTask = LocalStr.ConfigureAndStartSOAPService;

        public string SoapSrvTask
        {
            get { return soapSrvTask; }
        }

        private string soapSrvText;

        public string SoapSrvText
        {
            get { return soapSrvText; }
            set 
            { 
                soapSrvText = value;
                OnPropertyChanged("SoapSrvText");
            }
        }

        /// <summary>
        /// The SOAP server is the first link of the chain and has no prerequisite, so it can be
        /// prepared whenever it is not prepared already.
        /// </summary>
        public bool CanPrepareSoapSrv
        {
            get { return !IsSoapSrvPrepared; }
        }

        /// <summary>
        /// No change notification is raised for the port properties; CheckerWorker fills them only
        /// after the stored value has passed the allowed-port check, then copies them into
        /// Parameters.
        /// </summary>
        public int SoapSrvPort { get; set; }

        public int SoapSrvSslPort { get; set; }

        private bool isDatalinkSvcPrepared;
        public bool IsDatalinkSvcPrepared
        {
            get { return isDatalinkSvcPrepared; }
            set 
            { 
                isDatalinkSvcPrepared = value;
                OnPropertyChanged("IsDatalinkSvcPrepared");
                UpdateDependedProperties();
            }
        }

        private string datalinkSvcTask = LocalStr.ConfigureandstartDatalinkService;

        public string DatalinkSvcTask
        {
            get { return datalinkSvcTask; }
        }


        private string datalinkSvcText;

        public string DatalinkSvcText
        {
            get { return datalinkSvcText; }
            set 
            { 
                datalinkSvcText = value;
                OnPropertyChanged("DatalinkSvcText");
            }
        }

        public bool CanPrepareDatalinkSvc
        {
            // Datalink preparation is offered only once SOAP is prepared; for example, SOAP false
            // and Datalink false gives false.
            get { return IsSoapSrvPrepared && !IsDatalinkSvcPrepared; }
        }

        public int DatalinkSvcDiagPort { get; set; }

        public int DatalinkSvcDevSrvPort { get; set; }

        private bool isAlrmNtfrSvcPrepared;
        public bool IsAlrmNtfrSvcPrepared
        {
            get { return isAlrmNtfrSvcPrepared; }
            set 
            { 
                isAlrmNtfrSvcPrepared = value;
                OnPropertyChanged("IsAlrmNtfrSvcPrepared");
                UpdateDependedProperties();
            }
        }

        private string alrmNtfrTask = LocalStr.ConfigureandstartAlarmNotifierService;

        public string AlrmNtfrTask
        {
            get { return alrmNtfrTask; }
        }


        private string alrmNtfrSvcText;

        public string AlrmNtfrSvcText
        {
            get { return alrmNtfrSvcText; }
            set 
            { 
                alrmNtfrSvcText = value;
                OnPropertyChanged("AlrmNtfrSvcText");
            }
        }

        public bool CanPrepareAlrmNtfrSvc
        {
            get 
            { 
                // With SOAP prepared and Datalink not, this stays false even though the alarm
                // notifier is unprepared, so the alarm step cannot be started ahead of its chain.
                return IsSoapSrvPrepared && IsDatalinkSvcPrepared && !IsAlrmNtfrSvcPrepared; 
            }
        }

        public int AlrmNtfrSvcDiagPort { get; set; }

        #endregion

        #region Commands

        public RelayCommand RefreshCmd { get; private set; }

        public RelayCommand PrepareSoapSrvCmd { get; private set; }

        public RelayCommand PrepareDatalinkSvcCmd { get; private set; }

        public RelayCommand PrepareAlrmNtfrSvcCmd { get; private set; }

        /// <summary>
        /// Wires each command to an action and an enable test; every enable test also requires that
        /// mainWindowVM is not busy, so no command can start while another operation is running.
        /// </summary>
        public void InitCmds()
        {
            RefreshCmd = new RelayCommand(
                  delegate(object o)
                  {
                      // Refreshing is just the same full check that runs on page entry.
                      OnEnter();
                  },
                  delegate(object o)
                  {
                      return !mainWindowVM.IsBusy;
                  }
                  );

            PrepareSoapSrvCmd = new RelayCommand(
                  delegate(object o)
                  {
                      // The worker runs through the base class's asynchronous runner with this
                      // view model as its argument.
                      DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new ConfigureSoapSvcWorker());
                  },
                  delegate(object o)
                  {
                      // Preparing is enabled only in the chain position computed by the matching
                      // Can* property.
                      return !mainWindowVM.IsBusy && CanPrepareSoapSrv;
                  }
                  );


            PrepareDatalinkSvcCmd = new RelayCommand(
                  delegate(object o)
                  {
                      DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new ConfigureDatalinkSvcWorker());
                  },
                  delegate(object o)
                  {
                      return !mainWindowVM.IsBusy && CanPrepareDatalinkSvc;
                  }
                  );

            PrepareAlrmNtfrSvcCmd = new RelayCommand(
                  delegate(object o)
                  {
                      DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new ConfigureAlarmNtfrSvcWorker());
                  },
                  delegate(object o)
                  {
                      return !mainWindowVM.IsBusy && CanPrepareAlrmNtfrSvc;
                  }
                  );


        }

        #endregion

        #region RunAuto

        /// <summary>
        /// Runs the same workers synchronously by calling DoWorker directly with a null sender and
        /// this view model as the argument. Exceptions thrown by a configure worker are not caught
        /// here and leave RunAuto at once.
        /// </summary>
        public override void RunAuto()
        {
            // The first check sets the flags from the current system, so services that are already
            // prepared are skipped by the Can* tests below.
            new CheckerWorker().DoWorker(null, new DoWorkEventArgs(this));
            if (CanPrepareSoapSrv)
            {
                new ConfigureSoapSvcWorker().DoWorker(null, new DoWorkEventArgs(this));
                // A configure worker does not set any flag itself; only a fresh CheckerWorker run
                // turns IsSoapSrvPrepared true, which the next line depends on.
                new CheckerWorker().DoWorker(null, new DoWorkEventArgs(this));
            }
            // If SOAP is still not prepared after configuring, the later services cannot be
            // prepared, so the run stops here.
            if (!IsSoapSrvPrepared) return;

            if (CanPrepareDatalinkSvc)
            {
                new ConfigureDatalinkSvcWorker().DoWorker(null, new DoWorkEventArgs(this));
                new CheckerWorker().DoWorker(null, new DoWorkEventArgs(this));
            }
            // The same stop rule applies to Datalink, so the alarm notifier is only attempted
            // after both earlier services are prepared.
            if (!IsDatalinkSvcPrepared) return;


            if(CanPrepareAlrmNtfrSvc)
            {
                new ConfigureAlarmNtfrSvcWorker().DoWorker(null, new DoWorkEventArgs(this));
                new CheckerWorker().DoWorker(null, new DoWorkEventArgs(this));
            }
            if (!IsAlrmNtfrSvcPrepared) return;

        }

        #endregion

        #region Workers

        /// <summary>
        /// Static helpers shared by the checker and the configure workers; the write helpers and
        /// the check helpers use the same key layout and the same fixed values, so whatever the
        /// writers store the checker accepts.
        /// </summary>
        public abstract class ConfigureServicesBaseWorker : BaseWorker
        {
            /// <summary>
            /// Reads a hex string from the Environment value, parses it as an Int32 and treats the
            /// number as an OLE Automation date. Any failure, including a null value, is rethrown
            /// as one localized exception carrying the original message.
            /// </summary>
            protected static DateTime ReadDbManagerInstallDateFromRegitry(RegistryKey rk)
            {
                try
                {
                    string envStr;
                    using (RegistryKey k = rk.OpenSubKey(@"software\MelvitiaLoggers\Database Administration Utility\MainForm"))
                    {
                        envStr = (string)k.GetValue("Environment");
                    }

                    if (envStr == null) throw new Exception("NULL read from registry");

                    // For example, "1F" parses to 31, which FromOADate reads as 31 whole days
                    // after the OLE Automation epoch; because the parse yields an integer, the
                    // result never carries a time of day.
                    double dateInDoubleFormat = Int32.Parse(envStr, NumberStyles.HexNumber);
                    DateTime regInstallDate = DateTime.FromOADate(dateInDoubleFormat);
                    return regInstallDate;
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format(LocalStr.FMT_UnabletoreadtriallicensinginfoforDBManagerfromregistryX1, e.Message)); 
                }
            }
            

            protected static byte[] EncSoapSvcTrialExpDate(DateTime SoapSrvExpDate)
            {
                byte[] a1 = BitConverter.GetBytes(SoapSrvExpDate.ToOADate());
                byte[] a2 = new byte[8];

                IcsDES.DES(a1, a2, Consts.SOAP_SVC_TRIAL_CRYPT_KEY, true);
                return a2;
            }


            /// <summary>
            /// Writes the fixed SQL Server connection settings for the writer account under subKey,
            /// creating the key if it is missing. Any exception is rethrown with the service's
            /// friendly name in a localized message.
            /// </summary>
            protected static void WriteConnPars(ConfigureServicesPageVM vm,
                RegistryKey rk, string subKey, string svcFriendlyName)
            {

                try
                {
                    using (RegistryKey k = rk.CreateSubKey(subKey))
                    {
                        k.SetValue("DriverID", @"MSSQL", RegistryValueKind.String);
                        k.SetValue("Server", string.Format("{0},{1}", "127.0.0.1", vm.mainWindowVM.Parameters.InstanceInfo.Port), RegistryValueKind.String);
                        k.SetValue("OSAuthent", @"No", RegistryValueKind.String);
                        k.SetValue("User_Name", @"writer", RegistryValueKind.String);
                        // The password is passed through CommonHelper.EncDecConnParsRegistryPwd
                        // before storing; CheckWriterConnPars runs the same function on
                        // Parameters.WriterPwd, so both sides must keep using it for the
                        // comparison to match.
                        k.SetValue("Password", CommonHelper.EncDecConnParsRegistryPwd(vm.mainWindowVM.Parameters.WriterPwd), RegistryValueKind.String);
                        k.SetValue("Database", Consts.DATABASE, RegistryValueKind.String);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format(LocalStr.FMT_ConfiguringX1DBconnectionparametersfailedX2, svcFriendlyName, e.Message)); 
                }
            }

            /// <summary>
            /// Picks a port for one service and writes it as a string under subKey/key. The first
            /// stage looks at the stored value and may keep it; the second stage writes the chosen
            /// port.
            /// </summary>
            protected static void WriteHttpPort(RegistryKey rk, string subKey, 
                string key, int[] possiblePorts, string svcFriendlyName)
            {
                int newPort = -1;
                bool taken = false;
                try
                {
                    // Errors while reading the stored value are swallowed on purpose, so a missing
                    // key or an unreadable value just falls through to choosing a port from
                    // possiblePorts.
                    try
                    {
                        using (RegistryKey k = rk.OpenSubKey(subKey))
                        {
                            if (k != null)
                            {
                                // The stored port is kept only when it parses and the port
                                // GetAvailPort returns for it is one of possiblePorts. For
                                // example, with stored "8080" and possiblePorts {8080, 8081}, a
                                // returned 8080 sets taken and 8080 is written back.
                                if(Int32.TryParse((string)k.GetValue(key), out newPort))
                                {
                                    newPort = CommonHelper.GetAvailPort(new int[] { newPort });
                                    taken = possiblePorts.Any(x => x == newPort);
                                }
                            }
                        }
                    }
                    catch
                    { }

                    // When the stored value did not parse, or its result was not in the list, a
                    // port is chosen from the whole possiblePorts list.
                    if (!taken)
                    {
                        newPort = CommonHelper.GetAvailPort(possiblePorts);
                    }
                }
                catch
                {
                    // Any exception from the port search in the outer block is reported as "no
                    // available port" for the service, and the original message is dropped.
                    throw new Exception(string.Format(LocalStr.FMT_NoavailableportfoundforX1, svcFriendlyName));
                }
                

                try
                {
                    // CreateSubKey opens the key if it exists or creates it, so this write works
                    // on a fresh install as well as on a reconfiguration.
                    using (RegistryKey k = rk.CreateSubKey(subKey))
                    {
                        k.SetValue(key, newPort.ToString(), RegistryValueKind.String);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format(LocalStr.ConfiguringX1listeningportfailedX2, svcFriendlyName, e.Message));
                }
            }

            #region check

            /// <summary>
            /// Returns true only when the key exists and all six values exactly equal what
            /// WriteConnPars writes for the current Parameters. The "" defaults make a missing
            /// value count as a mismatch.
            /// </summary>
            protected static bool CheckWriterConnPars(RegistryKey rk, string subKey, Parameters parameters)
            {
                using (RegistryKey k = rk.OpenSubKey(subKey, false))
                {
                    if (k == null) return false;

                    if ((string)k.GetValue("DriverID", "") != "MSSQL") return false;
                    if ((string)k.GetValue("Server", "") != string.Format("{0},{1}", "127.0.0.1", parameters.InstanceInfo.Port))
                        return false;
                    if ((string)k.GetValue("OSAuthent", "") != "No") return false;
                    if ((string)k.GetValue("User_Name", "") != "writer") return false;
                    if ((string)k.GetValue("Password", "") != CommonHelper.EncDecConnParsRegistryPwd(parameters.WriterPwd)) return false;
                    if ((string)k.GetValue("Database", "") != Consts.DATABASE) return false;
                }
                return true;
            }

            /// <summary>
            /// Succeeds only when the stored string parses as an integer that is in possiblePorts;
            /// every false result leaves port at -1.
            /// </summary>
            protected static bool CheckHttpPort(RegistryKey rk,
                string subKey, string key, int[] possiblePorts, out int port)
            {
                port = -1;
                using (RegistryKey k = rk.OpenSubKey(subKey, false))
                {
                    int tmpPort;
                    var p = (string)k.GetValue(key);
                    if (p == null) return false;

                    if (!Int32.TryParse(p, out tmpPort)) return false;

                    // A parsable port outside the allowed list is rejected, so the checker treats
                    // a port set by hand to another number as not configured.
                    if (!possiblePorts.Any(x => x == tmpPort)) return false;

                    port = tmpPort;
                }

                return true;
            }

            /// <summary>
            /// Returns true with text left empty only when the service reports Running. Otherwise
            /// text holds either LocalStr.NotStarted or the formatted error from querying the
            /// service state.
            /// </summary>
            protected static bool CheckSvcRunning(string svcProgName, out string text)
            {
                text = "";
                try
                {
                    if (ServiceHelper.GetServiceState(svcProgName) != ServiceStateEnum.Running)
                    {
                        text =  LocalStr.NotStarted;
                        return false;
                    }
                }
                catch(Exception e)
                {
                    text = string.Format(LocalStr.FMT_CannotobtainservicestateX1, e.Message) ;
                    return false;
                }

                return true;
            }

            #endregion


        }

        /// <summary>
        /// Checks the three services in chain order and stops at the first one that fails. Services
        /// after it keep their flag false and their waiting text, and the finally block always
        /// rebuilds the three summary steps from whatever state was reached.
        /// </summary>
        public class CheckerWorker : ConfigureServicesBaseWorker
        {
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                ConfigureServicesPageVM vm = (ConfigureServicesPageVM)e.Argument;
                
                 try
                {
                    // Service data in Parameters is cleared first, so it ends up holding values
                    // only for the services this run confirms.
                    vm.mainWindowVM.Parameters.ClearParsAboutServices();

                    //SOAP
                    vm.IsSoapSrvPrepared = vm.IsDatalinkSvcPrepared = vm.IsAlrmNtfrSvcPrepared = false;
                    // Before any check, SOAP reads as not configured and both later services read
                    // as waiting for SOAP; an early return leaves exactly these texts.
                    vm.SoapSrvText = LocalStr.Notconfigured;
                    vm.DatalinkSvcText = vm.AlrmNtfrSvcText = LocalStr.WaitingforSOAPServerpreparation;

                    int port;
                    string str;
                    // Any exception while reading the registry is treated as "not prepared" and
                    // ends the check, leaving the status texts as set above.
                    try
                    {
                        // Registry32 matches the view the configure workers write to, so on 64-bit
                        // Windows both sides use the same 32-bit keys.
                        using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            if (!CheckWriterConnPars(rk, @"software\MelvitiaLoggers\DldbSoapServer\DbConnPars", vm.mainWindowVM.Parameters))
                                return;

                            if (!CheckHttpPort(rk, @"software\MelvitiaLoggers\DldbSoapServer\HttpServer",
                                "Port", Consts.SOAPSVC_POSSIBLE_PORTS, out port))
                                return;
                            // The port is stored on the view model only after CheckHttpPort has
                            // checked it against the allowed list.
                            vm.SoapSrvPort = port;

                            if (!CheckHttpPort(rk, @"software\MelvitiaLoggers\DldbSoapServer\HttpServer",
                                "PortSsl", Consts.SOAPSVC_POSSIBLE_SSL_PORTS, out port))
                                return;
                            vm.SoapSrvSslPort = port;

                            using (RegistryKey k = rk.OpenSubKey(@"software\MelvitiaLoggers\DldbSoapServer\Processor", false))
                            {
                                 // These processor values must stay in step with what
                                 // ConfigureSoapSvcWorker writes; any difference makes SOAP count
                                 // as not configured.
                                 if ((string)k.GetValue("MaxStoreDbAttempts", "") != "5") return;
                                 if ((string)k.GetValue("MaxWaitingMsgs", "") != "1000") return;
                                 if ((string)k.GetValue("ThreadCnt", "") != "8") return;
                            }

                        }
                    }
                    catch
                    {
                        return;
                    }


                    // The service state is checked only after its registry settings pass, and a
                    // failure here replaces the status text with the reason from CheckSvcRunning.
                    if (!CheckSvcRunning("dldbsoapsrv", out str))
                    {
                        vm.SoapSrvText = str;
                        return;
                    }

                    // Only at this point does SOAP become prepared, which through the setter
                    // enables the Datalink step and publishes both ports to Parameters.
                    vm.IsSoapSrvPrepared = true;
                    vm.SoapSrvText = LocalStr.Prepared;
                    vm.mainWindowVM.Parameters.IsSoapSvcPrepared = true;
                    vm.mainWindowVM.Parameters.SoapSvcPort = vm.SoapSrvPort;
                    vm.mainWindowVM.Parameters.SoapSvcSslPort = vm.SoapSrvSslPort;

                    //Datalink
                    vm.DatalinkSvcText = LocalStr.Notconfigured;
                    // Now that SOAP has passed, Datalink reads as not configured and the alarm
                    // notifier as waiting for Datalink.
                    vm.AlrmNtfrSvcText = LocalStr.WaitingforDatalinkServiceconfiguration;
                    try
                    {
                        using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            if (!CheckWriterConnPars(rk, @"software\MelvitiaLoggers\DatalinkSvc\DbConnPars", vm.mainWindowVM.Parameters))
                                return;

                            if (!CheckHttpPort(rk, @"software\MelvitiaLoggers\DataLinkSvc\HttpServer",
                                "Port", Consts.DATALINKSVC_DIAG_POSSIBLE_PORTS, out port))
                                return;
                            vm.DatalinkSvcDiagPort = port;

                            if (!CheckHttpPort(rk, @"software\MelvitiaLoggers\DataLinkSvc\DataLinkCommConf",
                                "DeviceServerPort", Consts.DATALINKSVC_DEVSRV_POSSIBLE_PORTS, out port))
                                return;
                            vm.DatalinkSvcDevSrvPort = port;

                           
                            using (RegistryKey k = rk.CreateSubKey(@"software\MelvitiaLoggers\DataLinkSvc\DataLinkCommConf"))
                            {

                                // Each value is compared with the literal that
                                // ConfigureDatalinkSvcWorker writes, so changing one side without
                                // the other leaves Datalink permanently unprepared.
                                if ((string)k.GetValue("ProgramServerMaxStartAttempts", "") != "3") return;
                                if ((string)k.GetValue("ProgramServerPortRangeFrom", "") != "50110") return;
                                if ((string)k.GetValue("ProgramServerPortRangeTo", "") != "50199") return;
                                if ((string)k.GetValue("ClientConnectionHealthCheckDelayInMs", "") != "1000") return;
                                // The expected folder is rebuilt the same way it was written, so
                                // the trailing separator in the relative part must match exactly
                                // for this string comparison to pass.
                                if ((string)k.GetValue("DataFilesRootDir", "") !=
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Cometloggers\Datalink\")) return;
                                
                            }

                        }
                    }
                    catch
                    {
                        return;
                    }

                    if (!CheckSvcRunning("DataLinkSvc", out str))
                    {
                        vm.DatalinkSvcText = str;
                        return;
                    }

                    // Publishing the device-server and diagnostic ports to Parameters happens only
                    // after both the registry and the running-service checks succeed.
                    vm.IsDatalinkSvcPrepared = true;
                    vm.DatalinkSvcText = LocalStr.Prepared;
                    vm.mainWindowVM.Parameters.IsDatalinkSvcPrepared = true;

                    vm.mainWindowVM.Parameters.DatalinkSvcDevSrvPort = vm.DatalinkSvcDevSrvPort;
                    vm.mainWindowVM.Parameters.DatalinkSvcDiagPort = vm.DatalinkSvcDiagPort;

                    //AlarmNtfrSvc
                    vm.AlrmNtfrSvcText = LocalStr.Notconfigured;
                    try
                    {
                        using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            if (!CheckWriterConnPars(rk, @"software\MelvitiaLoggers\DldbAlarmNotifier\DbConnPars", vm.mainWindowVM.Parameters))
                                return;

                            if (!CheckHttpPort(rk, @"software\MelvitiaLoggers\DldbAlarmNotifier\HttpServer",
                                "Port", Consts.ALARMNTFRSVC_POSSIBLE_PORTS, out port))
                                return;
                            vm.AlrmNtfrSvcDiagPort = port;

                            using (RegistryKey k = rk.CreateSubKey(@"software\MelvitiaLoggers\DldbAlarmNotifier\SendersConfs"))
                            {
                                // These literals mirror ConfigureAlarmNtfrSvcWorker; because the
                                // default here is "", a missing SmsLogFolder or EmailLogFolder
                                // value also passes its check.
                                if ((string)k.GetValue("SmsSenderPort", "") != "50001") return;
                                if ((string)k.GetValue("SmsLogEnabled", "") != "1") return;
                                if ((string)k.GetValue("SmsLogFolder", "") != "") return;
                                if ((string)k.GetValue("EmailSenderPort", "") != "50002") return;
                                if ((string)k.GetValue("EmailLogEnabled", "") != "1") return;
                                if ((string)k.GetValue("EmailLogFolder", "") != "") return;
                            }
                        }
                    }
                    catch
                    {
                        return;
                    }


                    if (!CheckSvcRunning("DldbAlarmNotifierService", out str))
                    {
                        vm.AlrmNtfrSvcText = str;
                        return;
                    }

                    // This is the last flag in the chain; once it is set, CanMoveNext becomes true
                    // through UpdateDependedProperties.
                    vm.IsAlrmNtfrSvcPrepared = true;
                    vm.AlrmNtfrSvcText = LocalStr.Prepared;
                    vm.mainWindowVM.Parameters.IsAlrmNtfrSvcPrepared = true;

                    vm.mainWindowVM.Parameters.AlarmNtfrSvcPort = vm.AlrmNtfrSvcDiagPort;

                }
                finally
                {
                    // The finally block runs after every return above, so the page always shows
                    // three steps, one for each service, with the state reached so far.
                    vm.Steps.Clear();
                    vm.Steps.Add(new StepInfo()
                    {
                        Task = vm.SoapSrvTask, Result = vm.SoapSrvText, SuccDone = vm.isSoapSrvPrepared
                    });
                    vm.Steps.Add(new StepInfo()
                    {
                        Task = vm.DatalinkSvcTask, Result = vm.DatalinkSvcText, SuccDone = vm.IsDatalinkSvcPrepared
                    });
                    vm.Steps.Add(new StepInfo()
                    {
                        Task = vm.AlrmNtfrTask, Result = vm.AlrmNtfrSvcText, SuccDone = vm.IsAlrmNtfrSvcPrepared
                    });
                }
            }
        }


        /// <summary>
        /// Stops the SOAP service, writes its connection settings, both ports and processor limits,
        /// then starts it again. An exception from any write leaves the service stopped, because
        /// the start call is never reached.
        /// </summary>
        public class ConfigureSoapSvcWorker: ConfigureServicesBaseWorker
        {
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                ConfigureServicesPageVM vm = (ConfigureServicesPageVM)e.Argument;

                //stop
                ServiceHelper.StartStopService("dldbsoapsrv", "Datalogger database SOAP server service", ServiceControlEnum.Stop);

                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // Connection settings are written before the ports, so a failure in port
                    // selection still leaves valid connection values in place.
                    WriteConnPars(vm, rk, @"software\MelvitiaLoggers\DldbSoapServer\DbConnPars", "Datalogger database SOAP server service");

                    WriteHttpPort(rk, @"software\MelvitiaLoggers\DldbSoapServer\HttpServer", "Port", Consts.SOAPSVC_POSSIBLE_PORTS, "Datalogger database SOAP server service");
                    // The SSL port is chosen from its own allowed list, separate from the plain
                    // HTTP port list.
                    WriteHttpPort(rk, @"software\MelvitiaLoggers\DldbSoapServer\HttpServer", "PortSsl", Consts.SOAPSVC_POSSIBLE_SSL_PORTS, "Datalogger database SOAP server service");

                    try
                    {
                        using (RegistryKey k = rk.CreateSubKey(@"software\MelvitiaLoggers\DldbSoapServer\Processor"))
                        {
                            k.SetValue("MaxStoreDbAttempts", "5", RegistryValueKind.String);
                            k.SetValue("MaxWaitingMsgs", "1000", RegistryValueKind.String);
                            k.SetValue("ThreadCnt", "8", RegistryValueKind.String);
                        }

                    }
                    catch(Exception ex)
                    {
                        // Processor failures are rethrown with a localized message that carries
                        // the original error text.
                        throw new Exception(string.Format(LocalStr.FMT_ConfiguringSOAPserverprocessorfailedX1, ex.Message));
                    }

                    //run
                    ServiceHelper.StartStopService("dldbsoapsrv", "Datalogger database SOAP server service", ServiceControlEnum.Start);


                }

            }
        }

        /// <summary>
        /// Stops the alarm notifier, writes its connection settings, sender settings and diagnostic
        /// port, then starts it again; the sender values are the same literals CheckerWorker
        /// expects.
        /// </summary>
        public class ConfigureAlarmNtfrSvcWorker : ConfigureServicesBaseWorker
        {
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                ConfigureServicesPageVM vm = (ConfigureServicesPageVM)e.Argument;

                //stop
                ServiceHelper.StartStopService("DldbAlarmNotifierService", "DldbAlarmNotifierService", ServiceControlEnum.Stop);

                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine , RegistryView.Registry32))
                {
                    // The friendly name passed here only appears in error messages; the registry
                    // path is what ties the settings to this service.
                    WriteConnPars(vm, rk, @"software\MelvitiaLoggers\DldbAlarmNotifier\DbConnPars", "Datalogger Database Alarm Notifier service");

                    try
                    {
                        using (RegistryKey k = rk.CreateSubKey(@"software\MelvitiaLoggers\DldbAlarmNotifier\SendersConfs"))
                        {
                            k.SetValue("SmsSenderPort", "50001", RegistryValueKind.String);
                            k.SetValue("SmsLogEnabled", "1", RegistryValueKind.String);
                            k.SetValue("SmsLogFolder", "", RegistryValueKind.String);
                            k.SetValue("EmailSenderPort", "50002", RegistryValueKind.String);
                            k.SetValue("EmailLogEnabled", "1", RegistryValueKind.String);
                            k.SetValue("EmailLogFolder", "", RegistryValueKind.String);

                        }

                    }
                    catch(Exception ex)
                    {
                        throw new Exception(string.Format(LocalStr.FMT_ConfiguringAlarmNotifierserviceprocessorfailedX1, ex.Message));
                    }

                    // The HTTP port is written last, after the sender settings have been stored.
                    WriteHttpPort(rk, @"software\MelvitiaLoggers\DldbAlarmNotifier\HttpServer", "Port", Consts.ALARMNTFRSVC_POSSIBLE_PORTS, "Datalogger Database Alarm Notifier service");
                }
                //run
                ServiceHelper.StartStopService("DldbAlarmNotifierService", "DldbAlarmNotifierService", ServiceControlEnum.Start);
            }
        }

        /// <summary>
        /// Stops the Datalink service, writes its connection settings, both ports and its
        /// communication settings, then starts it again; a write failure leaves the service
        /// stopped.
        /// </summary>
        public class ConfigureDatalinkSvcWorker : ConfigureServicesBaseWorker
        {
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                ConfigureServicesPageVM vm = (ConfigureServicesPageVM)e.Argument;

                //stop
                ServiceHelper.StartStopService("DataLinkSvc", "DataLink Service", ServiceControlEnum.Stop);

                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    WriteConnPars(vm, rk, @"software\MelvitiaLoggers\DatalinkSvc\DbConnPars", "DataLink Service");

                    // The device-server port goes into DataLinkCommConf before that key is opened
                    // again below; CreateSubKey then opens the existing key, so this value is kept
                    // alongside the new ones.
                    WriteHttpPort(rk, @"software\MelvitiaLoggers\DataLinkSvc\DataLinkCommConf",
                         "DeviceServerPort", Consts.DATALINKSVC_DEVSRV_POSSIBLE_PORTS, "DataLink Service");
                    WriteHttpPort(rk, @"software\MelvitiaLoggers\DataLinkSvc\HttpServer", "Port", Consts.DATALINKSVC_DIAG_POSSIBLE_PORTS, "DataLink Service");

                    try
                    {
                        // These literals and the data folder path must match the comparisons in
                        // CheckerWorker exactly, including the trailing separator on the folder.
                        using (RegistryKey k = rk.CreateSubKey(@"software\MelvitiaLoggers\DataLinkSvc\DataLinkCommConf"))
                        {

                            k.SetValue("ProgramServerMaxStartAttempts", "3", RegistryValueKind.String);
                            k.SetValue("ProgramServerPortRangeFrom", "50110", RegistryValueKind.String);
                            k.SetValue("ProgramServerPortRangeTo", "50199", RegistryValueKind.String);
                            k.SetValue("ClientConnectionHealthCheckDelayInMs", "1000", RegistryValueKind.String);
                            k.SetValue("DataFilesRootDir", 
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),@"Cometloggers\Datalink\"), RegistryValueKind.String);

                        }
                    }
                    catch(Exception ex)
                    {
                        throw new Exception(string.Format(LocalStr.FMT_ConfiguringDatalinkserviceprocessorfailedX1, ex.Message));
                    }
                }

                //run
                ServiceHelper.StartStopService("DataLinkSvc", "DataLink Service", ServiceControlEnum.Start);
            }
        }

        #endregion
    }
}
