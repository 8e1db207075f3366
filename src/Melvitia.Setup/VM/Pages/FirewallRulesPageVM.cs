/*
 * Checks whether seven named Windows Firewall rules exist for the service and SQL Server ports
 * held in the shared Parameters, and can recreate them. CheckerWorker tests the rules one by one
 * and stops at the first one missing. It then sets IsFirewallConfigured and its text, and always
 * rebuilds Steps with a single entry. AddRulesWorker removes every rule name and adds each one
 * again with the current ports. In the GUI the workers are handed to base-class runners from
 * OnEnter and the commands. RunAuto calls them directly on the current thread in the order check,
 * add if needed, check again. Next is enabled only once the check has passed.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.Rebranding;
using Melvitia.Setup.Views.Pages;

namespace Melvitia.Setup.VM.Pages
{
    internal class FirewallRulesPageVM : WizardPageVM
    {
        private bool isFirewallConfigured;
        private string firewallConfiguredText;

        public FirewallRulesPageVM(MainWindowVM mainWindowVM) : base(mainWindowVM)
        {
            View = new FirewallRulesPageView();
            View.DataContext = this;
            InitCmds();
        }

        #region Hidden PROPs

        public override string PageTitle => LocalStr.AddrulestoallowrequiredportsonWindowsFirewall;

        /// <summary>
        /// Next is tied to the last check result, so it stays disabled until CheckerWorker has
        /// found all seven rules.
        /// </summary>
        public override bool CanMoveNext => IsFirewallConfigured;

        #endregion Hidden PROPs

        #region Steps

        /// <summary>
        /// Holds the localized task label shown in the single step entry that CheckerWorker writes.
        /// </summary>
        private string firewallConfiguredTask = LocalStr.AddrulestoWindowsFirewall;

        #endregion Steps

        #region OnEnter

        public override void OnEnter()
        {
            // Entering the page always starts a fresh check, so the state reflects the firewall as
            // it is now and not any earlier visit.
            DoAsynchBaseWorkerCompleted(new CheckerWorker());
        }

        #endregion OnEnter

        /// <summary>
        /// CanConfigureFirewall is a computed property that raises no notification of its own. It
        /// has to be re-announced whenever IsFirewallConfigured changes, or a bound button would
        /// keep its old enabled state.
        /// </summary>
        public void UpdateDependedProperties()
        {
            OnPropertyChanged(nameof(CanConfigureFirewall));
        }

        #region SERVICE PROPs

        public bool IsFirewallConfigured
        {
            get => isFirewallConfigured;
            set
            {
                isFirewallConfigured = value;
                OnPropertyChanged(nameof(IsFirewallConfigured));
                UpdateDependedProperties();
            }
        }

        public string FirewallConfiguredTask => firewallConfiguredTask;

        public string FirewallConfiguredText
        {
            get => firewallConfiguredText;
            set
            {
                firewallConfiguredText = value;
                OnPropertyChanged(nameof(FirewallConfiguredText));
            }
        }

        #endregion SERVICE PROPs

        /// <summary>
        /// The configure action is offered only while the check has not yet passed.
        /// </summary>
        public bool CanConfigureFirewall => !IsFirewallConfigured;



        #region CMDs
        public RelayCommand ConfigureFirewallCmd { get; private set; }

        public RelayCommand RefreshCmd { get; private set; }

        public void InitCmds()
        {
            // Refresh simply repeats the entry check, and it is disabled while the main window
            // reports it is busy.
            RefreshCmd = new RelayCommand(
                (o) =>
                {
                    OnEnter();
                },
                (o) => { return !mainWindowVM.IsBusy; });

            // The add action needs both an idle main window and an unconfigured firewall. Once a
            // check passes, the button turns off by itself through the notification chain above.
            ConfigureFirewallCmd = new RelayCommand(
                (o) => 
                {
                    DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new AddRulesWorker());
                }, 
                (o) => 
                { 
                    return !mainWindowVM.IsBusy && CanConfigureFirewall; 
                });
        }
        #endregion

        /// <summary>
        /// Each worker takes the page from e.Argument, so this instance is passed as the argument.
        /// The second check refreshes IsFirewallConfigured, Steps and possibly SuccCompleted after
        /// adding. CheckerWorker has no catch block, so exceptions from either worker reach the
        /// caller, and Steps is still updated on the way out.
        /// </summary>
        public override void RunAuto()
        {
            new CheckerWorker().DoWorker(this, new DoWorkEventArgs(this));
            if (CanConfigureFirewall)
            {
                new AddRulesWorker().DoWorker(this, new DoWorkEventArgs(this));

                new CheckerWorker().DoWorker(this, new DoWorkEventArgs(this));
            }
        }

        public abstract class FirewallRulesBaseWorker : BaseWorker
        {
            /// <summary>
            /// These are built once, when the type is first used, from the rebranded product name.
            /// Every rule name has the form "&lt;CdbName&gt; - &lt;label&gt;", which is how the
            /// checker and the adder refer to the same rules.
            /// </summary>
            protected static readonly string RULE_NAME_MASK = Rebranding.Rebranding.Instance.Source.CdbName + " - {0}";
            protected static readonly string SOAPSVC_PORT_RULE_NAME = string.Format(RULE_NAME_MASK, "SOAP Service port");
            protected static readonly string SOAPSVC_SSL_PORT_RULE_NAME = string.Format(RULE_NAME_MASK, "SOAP Service SSL port");
            protected static readonly string DATALINKSVC_DEVSERVERPORT_RULE_NAME = string.Format(RULE_NAME_MASK, "Datalink Service device server port");
            protected static readonly string DATALINKSVC_DIAGPORT_RULE_NAME = string.Format(RULE_NAME_MASK, "Datalink Service diagnostic port");
            protected static readonly string ALRMNTFRSVC_PORT_RULE_NAME = string.Format(RULE_NAME_MASK, "Alarm Notifier Service port");
            /// <summary>
            /// The instance label inside this rule name is the fixed text CDBSQLSERVER, while the
            /// port comes from InstanceInfo.Port.
            /// </summary>
            protected static readonly string SQLSRV_PORT_RULE_NAME = string.Format(RULE_NAME_MASK, string.Format("MS SQL Server instance ({0}) port", "CDBSQLSERVER"));
            protected static readonly string SQLSRVBROWSER_PORT_RULE_NAME = string.Format(RULE_NAME_MASK, "MS SQL Server Browser port");
        }

        public class CheckerWorker : FirewallRulesBaseWorker
        {
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                // The argument must be a FirewallRulesPageVM, otherwise the cast throws
                // InvalidCastException.
                FirewallRulesPageVM frpVM = (FirewallRulesPageVM)e.Argument;
                try
                {
                    // The state is reset first so that any early return below leaves the page
                    // marked as not configured.
                    frpVM.IsFirewallConfigured = false;
                    frpVM.FirewallConfiguredText = LocalStr.Notconfigured;

                    // The rules are checked in this order: SOAP, SOAP SSL, Datalink device server,
                    // Datalink diagnostic, Alarm Notifier, SQL instance TCP and SQL Browser UDP.
                    // The first missing rule ends the check, but the finally block still runs.
                    if (!Firewall.IsRuleSet(SOAPSVC_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.SoapSvcPort))
                        return;
                    if (!Firewall.IsRuleSet(SOAPSVC_SSL_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.SoapSvcSslPort))
                        return;
                    if (!Firewall.IsRuleSet(DATALINKSVC_DEVSERVERPORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.DatalinkSvcDevSrvPort))
                        return;
                    if (!Firewall.IsRuleSet(DATALINKSVC_DIAGPORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.DatalinkSvcDiagPort))
                        return;

                    if (!Firewall.IsRuleSet(ALRMNTFRSVC_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.AlarmNtfrSvcPort))
                        return;

                    if (!Firewall.IsRuleSet(SQLSRV_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.InstanceInfo.Port))
                        return;
                    // The SQL Browser rule uses the fixed UDP port 1434 rather than a value from
                    // Parameters, and AddRulesWorker adds the same value.
                    if (!Firewall.IsRuleSet(SQLSRVBROWSER_PORT_RULE_NAME, Firewall.ProtocolEnum.Udp, 1434))
                        return;
                    frpVM.IsFirewallConfigured = true;
                    frpVM.FirewallConfiguredText = LocalStr.Configured;
                    // CanMoveNext equals IsFirewallConfigured, which was just set to true, so the
                    // shared SuccCompleted flag read later by FinishPageVM is set here.
                    if (frpVM.CanMoveNext)
                        frpVM.mainWindowVM.Parameters.SuccCompleted = true;
                }
                finally
                {
                    // Steps is always replaced by exactly one entry that carries the final text
                    // and flag, including after an early return or an exception.
                    frpVM.Steps.Clear();
                    frpVM.Steps.Add(new StepInfo() { Task = frpVM.FirewallConfiguredTask, Result = frpVM.FirewallConfiguredText, SuccDone = frpVM.IsFirewallConfigured });
                }
            }
        }

        public class AddRulesWorker : FirewallRulesBaseWorker
        {
            public override void DoWorker(object sender, DoWorkEventArgs e)
            {
                FirewallRulesPageVM frpVM = (FirewallRulesPageVM)e.Argument;

                // Every name is removed before being added again, so the resulting rules carry the
                // ports currently held in Parameters.
                Firewall.RemoveRule(SOAPSVC_PORT_RULE_NAME);
                Firewall.RemoveRule(SOAPSVC_SSL_PORT_RULE_NAME);
                Firewall.RemoveRule(DATALINKSVC_DEVSERVERPORT_RULE_NAME);
                Firewall.RemoveRule(DATALINKSVC_DIAGPORT_RULE_NAME); 
                Firewall.RemoveRule(ALRMNTFRSVC_PORT_RULE_NAME);
                Firewall.RemoveRule(SQLSRV_PORT_RULE_NAME);
                Firewall.RemoveRule(SQLSRVBROWSER_PORT_RULE_NAME);

                Firewall.AddRule(SOAPSVC_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.SoapSvcPort);
                Firewall.AddRule(SOAPSVC_SSL_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.SoapSvcSslPort);
                Firewall.AddRule(DATALINKSVC_DEVSERVERPORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.DatalinkSvcDevSrvPort);
                Firewall.AddRule(DATALINKSVC_DIAGPORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.DatalinkSvcDiagPort);
                Firewall.AddRule(ALRMNTFRSVC_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.AlarmNtfrSvcPort);
                Firewall.AddRule(SQLSRV_PORT_RULE_NAME, Firewall.ProtocolEnum.Tcp, frpVM.mainWindowVM.Parameters.InstanceInfo.Port);
                Firewall.AddRule(SQLSRVBROWSER_PORT_RULE_NAME, Firewall.ProtocolEnum.Udp, 1434);
            }
        }
    }
}
