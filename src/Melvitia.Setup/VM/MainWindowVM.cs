/*
 * Drives the setup wizard: it holds the current page view model, the ordered list of wizard steps
 * and the shared InitialParameters and Parameters that pages fill in. The welcome page's choice
 * either opens the manual page or builds the step list, and MoveNext, Start and Interrupt walk
 * that list by creating each step's view model by reflection. Start runs the automatic steps on a
 * BackgroundWorker whose DoWork hands page moves to the UI dispatcher, while a busy counter
 * disables the commands. Dialogs appear inside the window by setting Dialog and pumping nested
 * dispatcher frames until the dialog's view model clears it.
 */
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.VM.Dialogs;
using Melvitia.Setup.VM.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Melvitia.Setup.VM
{
    public class MainWindowVM : ViewModelBase
    {
        /// <summary>
        /// Both parameter objects must exist before SetWelcomePage, which clears them.
        /// </summary>
        public MainWindowVM(Window window)
        {
            Window = window;
            InitPars = new InitialParameters();
            Parameters = new Parameters();
            SetWelcomePage();
            InitCommands();
        }

        public Window Window { get; private set; }

        private PageVMBase currentPageVM;
        public PageVMBase CurrentPageVM
        {
            get { return currentPageVM; }
            set {
                currentPageVM = value;
                OnPropertyChanged("CurrentPageVM");
            }
        }


        /// <summary>
        /// The PageInfos entry of the current wizard step; null on the welcome page and on the
        /// manual page reached from it.
        /// </summary>
        private PageInfo currentPageInfo;

        public PageInfo CurrentPageInfo
        {
            get { return currentPageInfo; }
            set {
                currentPageInfo = value;
                OnPropertyChanged("CurrentPageInfo");
            }
        }

        /// <summary>
        /// Ordered wizard steps; the current step is found by looking up the current view model's
        /// type here, so each type must appear only once and the last entry must be the final page.
        /// </summary>
        private List<PageInfo> pageInfos;

        public List<PageInfo> PageInfos
        {
            get { return pageInfos; }
            set {
                pageInfos = value;
                OnPropertyChanged("PageInfos");
            }
        }
        
        /// <summary>
        /// Cached so going back reuses the same welcome page view model and the option chosen on
        /// it.
        /// </summary>
        private WelcomePageVM welcomePageVM;

        public RelayCommand MoveBackCmd { get; private set; }
        public RelayCommand MoveNextCmd { get; private set; }
        public RelayCommand StartCmd { get; private set; }
        public RelayCommand QuitCmd { get; private set; }
        public RelayCommand InterruptCmd { get; private set; }
        public RelayCommand CmdDebugTestCmd { get; private set; }

        private void InitCommands()
        {
            // Every command is disabled while IsBusy, so nothing can navigate while the automatic
            // run holds the busy counter.
            MoveBackCmd = new RelayCommand((o) => { MoveBack(); }, (o) => !IsBusy);
            // MoveNext and Start additionally require the current page to report CanMoveNext.
            MoveNextCmd = new RelayCommand((o) => { MoveNext(); }, (o) => CurrentPageVM.CanMoveNext && !IsBusy);
            StartCmd = new RelayCommand((o) => { Start(false); }, (o) => currentPageVM.CanMoveNext && !IsBusy);
            InterruptCmd = new RelayCommand((o) => { Interrupt(LocalStr.InterruptedByUser); }, (o) => !IsBusy);
            // On the finish page quitting also opens the report folder; IsClosingAllowed must be
            // set before Close, or MainWindow cancels the close.
            QuitCmd = new RelayCommand((o) => {
                if (CurrentPageVM is FinishPageVM)
                    (CurrentPageVM as FinishPageVM).OpenReportContainingFolder();
                (Window as MainWindow).IsClosingAllowed = true; 
                Window.Close();
            }, (o) => !IsBusy);
        }

        #region Engine
        /// <summary>
        /// On the welcome page the chosen option picks the path; on a page listed in PageInfos it
        /// validates that page and advances one step. The manual page is not in PageInfos (which is
        /// null then), so MoveNext does nothing there.
        /// </summary>
        private void MoveNext()
        {
            if (CurrentPageVM is WelcomePageVM)
            {
                WelcomePageVM wpvm = CurrentPageVM as WelcomePageVM;
                if (wpvm.WhatToDo == WelcomePageVM.WhatToDoEnum.FullAuto)
                {
                    // Full auto asks for confirmation before anything starts; any answer but Yes
                    // leaves the welcome page in place.
                    var res = ShowDialog(DlgTypeEnum.Question, LocalStr.FromThisMomentPreparationWizardStartsDoYouWantToContinue, "");
                    if (res != DlgReturnEnum.Yes)
                        return; // just doing nothing
                }

                switch (wpvm.WhatToDo)
                {
                    case WelcomePageVM.WhatToDoEnum.FullAuto:
                    case WelcomePageVM.WhatToDoEnum.AutoWithEnteringPwds:
                        {
                            // The welcome page may refuse to move on, in which case no step list
                            // is built.
                            if (wpvm.OnMoveNext(false))
                            {
                                // The final page must stay last: Interrupt and DoAuto jump to the
                                // last entry, and DoAuto stops when it reaches it.
                                PageInfos = new List<PageInfo>() {
                                    new PageInfo() { Info=LocalStr.Passwords, VMType = typeof(InitWizardPageVM) },
                                    new PageInfo(){Info=LocalStr.Prerequisities,VMType = typeof(PrerequisitiesVM) },
                                    new PageInfo(){Info=LocalStr.InstallSQLServer,VMType = typeof(InstallSqlSrvPageVM) },
                                    new PageInfo(){Info=LocalStr.CreateUpgradeDatabase, VMType = typeof(CreateUpgradeDbPageVM) },
                                    new PageInfo(){Info=LocalStr.InstallDBManagerDBViewer, VMType = typeof(InstallManagerViewerPageVM) },
                                    new PageInfo(){Info=LocalStr.ConfigureServices, VMType = typeof(ConfigureServicesPageVM) },
                                    new PageInfo(){Info=LocalStr.FirewallRules, VMType = typeof(FirewallRulesPageVM) },
                                    new PageInfo(){Info=LocalStr.Final, VMType = typeof(FinishPageVM) },
                                };
                                CurrentPageInfo = PageInfos[0];
                                // Activator passes this MainWindowVM as the only argument, so
                                // every step view model needs a constructor taking it.
                                CurrentPageVM = (PageVMBase)Activator.CreateInstance(CurrentPageInfo.VMType, new object[] { this });
                                // Both parameter sets are reset so a new run does not see values
                                // left from an earlier attempt after going back.
                                InitPars.Clear();
                                Parameters.Clear();

                                switch (wpvm.WhatToDo)
                                {
                                    case WelcomePageVM.WhatToDoEnum.FullAuto:
                                        (CurrentPageVM as InitWizardPageVM).InitWizType = InitWizardPageVM.InitWizTypeEnum.GenPwdsAutomatically;
                                        Start(true);
                                        break;
                                    case WelcomePageVM.WhatToDoEnum.AutoWithEnteringPwds:
                                        (CurrentPageVM as InitWizardPageVM).InitWizType = InitWizardPageVM.InitWizTypeEnum.EnterPasswords;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        break;
                    case WelcomePageVM.WhatToDoEnum.Manual:
                        {
                            CurrentPageVM = new ManualPageVM(this);
                        }
                        break;
                    default:
                        throw new NotImplementedException("Unknown WhatToDoEnum");
                }
            }
            else if (PageInfos != null && PageInfos.Any(x => x.VMType == CurrentPageVM.GetType()))
            {
                // The current page must accept leaving and still report CanMoveNext; otherwise the
                // user stays on it.
                if (!OnMoveNextFromWiz(true)) return;
                // CurrentPageVM is WizardPageVM
                // for first wizard page (InitWizardPageVM) new dialog with question 
                // if yes then go
                if (CurrentPageVM is InitWizardPageVM)
                {
                    // Leaving the password page begins the preparation work, so the user is asked
                    // again; any other answer keeps the page.
                    var res = ShowDialog(DlgTypeEnum.Question, LocalStr.FromThisMomentPreparationWizardStartsDoYouWantToContinue, "");
                    if (res == DlgReturnEnum.Yes)
                    {
                        MoveNextFromWizard();
                        // OnEnter is called after the new view model is assigned, so it runs on
                        // the page now being shown.
                        CurrentPageVM.OnEnter();
                    }
                }
                else
                {
                    MoveNextFromWizard();
                    CurrentPageVM.OnEnter();
                }
            }
        }

        /// <summary>
        /// Passes the success flag to the page's OnMoveNext and returns true only when the page
        /// accepts the move and still reports CanMoveNext afterwards; DoAuto calls it through the
        /// dispatcher with false after a failed step.
        /// </summary>
        private bool OnMoveNextFromWiz(bool success)
        {
            if (!CurrentPageVM.OnMoveNext(success))
                return false;
            if (!CurrentPageVM.CanMoveNext)
                // something wrong located, scratching...
                return false;
            else
                return true;
        }

        /// <summary>
        /// Finds the current step by its view model type and replaces it with a fresh instance of
        /// the next step's type; on the last entry it throws. Example: on index 2 it creates the
        /// view model of the entry at index 3.
        /// </summary>
        private void MoveNextFromWizard()
        {
            int index = pageInfos.IndexOf(PageInfos.First(x => x.VMType == CurrentPageVM.GetType()));
            if (index >= PageInfos.Count - 1)
                throw new System.IndexOutOfRangeException("Out of pages range.");
            CurrentPageInfo = PageInfos[index + 1];
            CurrentPageVM = (PageVMBase)Activator.CreateInstance(CurrentPageInfo.VMType, new object[] { this });
        }

        /// <summary>
        /// Only the password page and the manual page lead back to the welcome page, which also
        /// drops PageInfos and both parameter sets; on other pages the back command does nothing.
        /// </summary>
        private void MoveBack()
        {
            if (CurrentPageVM is InitWizardPageVM || currentPageVM is ManualPageVM)
                SetWelcomePage();
        }

        private void Start(bool isFullAuto)
        {
            // Start is only valid on the password page at the head of a freshly built step list.
            if (PageInfos == null || PageInfos[0] != CurrentPageInfo || CurrentPageVM.GetType() != typeof(InitWizardPageVM))
                throw new InvalidOperationException("MainWindowVM.Start(): Bad states of PageInfos or CurrentPageInfo or CurrentPageVM");
            // The password page is validated before asking, so a refused page never shows the
            // question.
            if (!OnMoveNextFromWiz(true)) return;
            // isFullAuto true means the user already confirmed on the welcome page.
            if (!isFullAuto)
            {
                var res = ShowDialog(DlgTypeEnum.Question, LocalStr.FromThisMomentPreparationWizardStartsDoYouWantToContinue, "");
                if (res != DlgReturnEnum.Yes)
                    return;
            }
            // The first automatic step is entered on the UI thread before the worker starts, so
            // DoAuto begins with it as CurrentPageVM.
            MoveNextFromWizard();
            CurrentPageVM.OnEnter();

            // The counter is raised before the worker starts and lowered in AutoCompleted, so
            // commands stay disabled for the whole run, including when it ends in an error.
            IncBusyCounter();
            AutoInProgress = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += DoAuto;
            bw.RunWorkerCompleted += AutoCompleted;
            bw.RunWorkerAsync(this);
        }

        /// <summary>
        /// Tells the current wizard page it failed, records the reason for the report and jumps
        /// straight to the final page; outside the wizard it throws.
        /// </summary>
        private void Interrupt(string excMsg)
        {
            if (!(CurrentPageVM is WizardPageVM))
                throw new InvalidOperationException("MainWindowVM.Interrupt(): Not in wizard");
            (CurrentPageVM as WizardPageVM).OnMoveNext(false);
            Parameters.ExcMsg = excMsg;
            CurrentPageInfo = PageInfos[PageInfos.Count - 1];
            CurrentPageVM = (PageVMBase)Activator.CreateInstance(CurrentPageInfo.VMType, new object[] { this });
            CurrentPageVM.OnEnter();
        }

        /// <summary>
        /// Runs on the worker thread. Each pass runs the current page's RunAuto, asks the page on
        /// the UI thread whether it may be left, then advances one step on the UI thread; the loop
        /// ends on the final page or after the first failure.
        /// </summary>
        public void DoAuto(object sender, DoWorkEventArgs e)
        {
            // Applied here so localized text formatted on this thread uses the chosen language.
            Thread.CurrentThread.CurrentUICulture = LanguageGlob.SelectedCulture;
            // Reset at the start of every automatic run.
            Parameters.SuccCompleted = false;
            bool goingToNext = true;
            // Loops while the current step's index is below the last one, so the final page itself
            // is never run automatically.
            while ((pageInfos.IndexOf(PageInfos.First(x => x.VMType == CurrentPageVM.GetType())) < pageInfos.Count - 1) && goingToNext)
            {
                string pageTitle = CurrentPageVM.PageTitle;
                AutoStepInfo = String.Format(LocalStr.FMT_StepX1InProgress, pageTitle);
                // Progress shows the index against Count - 2, the number of steps between the
                // password page and the final page: with eight entries, the first automatic step
                // (index 1) reads as 1 of 6 and the last (index 6) as 6 of 6.
                AutoStepInfoProgress = String.Format(LocalStr.FMT_StepX1FromX2, pageInfos.IndexOf(PageInfos.First(x => x.VMType == CurrentPageVM.GetType())), pageInfos.Count - 2);
                try
                {
                    CurrentPageVM.RunAuto();
                }
                catch (Exception runAutoExc)
                {
                    // A failing RunAuto becomes the report message and stops further steps, but
                    // the page is still told below, with false, that its step did not succeed.
                    Parameters.ExcMsg = string.Format(LocalStr.FMT_PerformingActionsFailedOnPageX1FailedX2, pageTitle, runAutoExc.Message);
                    goingToNext = false;
                }
                // Runs OnMoveNextFromWiz on the UI dispatcher with the step's success flag and
                // unboxes its bool result.
                if (!(bool)Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Func<bool, bool>(OnMoveNextFromWiz), goingToNext))
                {
                    // A refusal after a successful RunAuto gets its own message; after a failure
                    // the RunAuto message is kept.
                    if (goingToNext)
                        Parameters.ExcMsg = string.Format(LocalStr.FMT_CanNotMoveToNextPageNotAllStepsDoneOnPageX1, pageTitle);
                    goingToNext = false;
                }
                // The step advances in both cases; after a failure the loop then ends and the
                // block below puts the final page in its place.
                Application.Current.Dispatcher.Invoke(() => { MoveNextFromWizard(); });
            }
            if (!goingToNext)
            {
                // something wrong located, scratching...
                CurrentPageInfo = PageInfos[pageInfos.Count - 1];
                // The final page view model is created on the UI thread, since it becomes the
                // bound CurrentPageVM.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (Action)delegate
                {
                    CurrentPageVM = (PageVMBase)Activator.CreateInstance(CurrentPageInfo.VMType, new object[] { this });
                }
                );
            }
            CurrentPageVM.OnEnter();
        }

        /// <summary>
        /// Raised on the UI thread after DoWork returns. An exception that escaped DoAuto is shown
        /// and then turned into an interruption; the finally block resets the busy counter and
        /// AutoInProgress even if that handling throws.
        /// </summary>
        protected void AutoCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    ShowDialog(DlgTypeEnum.Error, LocalStr.Error, e.Error.Message);
                    Interrupt(e.Error.Message);
                }
            }
            finally
            {
                DecBusyCounter();
                AutoInProgress = false;
            }
        }

        /// <summary>
        /// Going back to the welcome page discards all wizard state and both parameter sets but
        /// keeps the one cached WelcomePageVM.
        /// </summary>
        private void SetWelcomePage()
        {
            InitPars.Clear();
            Parameters.Clear();
            PageInfos = null;
            CurrentPageInfo = null;
            if (welcomePageVM == null)
                welcomePageVM = new WelcomePageVM(this);
            CurrentPageVM = welcomePageVM;
        }

        public InitialParameters InitPars { get; private set; }
        public Parameters Parameters { get; private set; }
        #endregion

        #region BusyState
        /// <summary>
        /// Counts overlapping busy sections; IsBusy is true while it is above zero, and a decrement
        /// at zero is ignored so it never wraps around.
        /// </summary>
        private uint busyCounter = 0;
        private object busyCounterLocker = new object();

        public void DecBusyCounter()
        {
            lock (busyCounterLocker)
            {
                if (busyCounter > 0)
                    busyCounter--;
            }
            OnPropertyChanged("IsBusy");
            // Commands read IsBusy in their can-execute checks, so WPF is asked to re-query them
            // after every change.
            CommandManager.InvalidateRequerySuggested();
        }

        public void IncBusyCounter()
        {
            lock (busyCounterLocker)
            {
                busyCounter++;
            }
            OnPropertyChanged("IsBusy");
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Jestli se něco děje, je aktivní předešlý thread.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (busyCounterLocker)
                {
                    return busyCounter != 0;
                }
            }
        }

        private bool autoInProgress;
        private string autoStepInfo = "";
        private string autoStepInfoProgress;

        public bool AutoInProgress
        {
            get { return autoInProgress; }
            set
            {
                autoInProgress = value;
                OnPropertyChanged("AutoInProgress");
            }
        }

        public string AutoStepInfo
        {
            get { return autoStepInfo; }
            set
            {
                autoStepInfo = value;
                OnPropertyChanged("AutoStepInfo");
            }
        }

        public string AutoStepInfoProgress
        {
            get { return autoStepInfoProgress; }
            set
            {
                autoStepInfoProgress = value;
                OnPropertyChanged("AutoStepInfoProgress");
            }
        }

        /// <summary>
        /// The progress values are only stored and announced here for binding.
        /// </summary>
        private bool progressVisible;
        public bool ProgressVisible
        {
            get { return progressVisible; }
            set
            {
                progressVisible = value;
                OnPropertyChanged("ProgressVisible");
            }
        }

        private int stepProgress = 0;
        public int StepProgress
        {
            get { return stepProgress; }
            set
            {
                stepProgress = value;
                OnPropertyChanged("StepProgress");
            }
        }

        private bool progress2Visible;
        public bool Progress2Visible
        {
            get { return progress2Visible; }
            set
            {
                progress2Visible = value;
                OnPropertyChanged("Progress2Visible");
            }
        }

        private int stepProgress2 = 0;
        public int StepProgress2
        {
            get { return stepProgress2; }
            set
            {
                stepProgress2 = value;
                OnPropertyChanged("StepProgress2");
            }
        }
        #endregion

        /// <summary>
        /// Read from the rebranding source on every access; no change notification is raised for
        /// it.
        /// </summary>
        public string CdbName
        {
            get 
            { 
                return Rebranding.Rebranding.Instance.Source.CdbName; 
            }
        }

        #region Dialog

        /// <summary>
        /// A dialog counts as shown exactly while Dialog is non-null; the dialog's CloseDlg
        /// callback is what sets it back to null.
        /// </summary>
        public bool IsDialogShown
        {
            get { return Dialog != null; }
        }

        private UserControl dialog;

        public UserControl Dialog
        {
            get { return dialog; }
            set
            {
                dialog = value;
                OnPropertyChanged("Dialog");
                OnPropertyChanged("IsDialogShown");
            }
        }

        /// <summary>
        /// Creates the password dialog and its view model on the UI thread, prefills the old
        /// password, blocks until the dialog closes and returns true only for OK; the out value is
        /// the view model's password in every case, cancel included.
        /// </summary>
        public bool ShowPasswordDialog(string oldPassword, string user, string userDetail, out string password)
        {
            UserControl uc = null;
            EnterPwdDlgVM vm = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => 
            {
                uc = new Views.Dialogs.EnterPwdDlg();
                vm = new EnterPwdDlgVM(user, userDetail);
            }));
            vm.Password = oldPassword;
            var res = ShowDialog(uc, vm);
            password = vm.Password;
            return res.Result == DlgReturnEnum.OK;
        }

        /// <summary>
        /// Shows uc inside the window and blocks the caller until the dialog's view model invokes
        /// CloseDlg, returning the object it passed. On the UI thread the wait pumps nested
        /// dispatcher frames so input still reaches the dialog; from another thread it only polls
        /// every 50 ms while the UI thread runs normally.
        /// </summary>
        public DlgReturnObject ShowDialog(UserControl uc, DlgVMBase dataContext)
        {
            DlgReturnObject dlgReturnObj = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                uc.DataContext = dataContext;
            }));
            // CloseDlg records the result and clears Dialog, which is what ends the wait loop
            // below.
            dataContext.CloseDlg = (o) =>
            {
                dlgReturnObj = o;
                Dialog = null;
            };
            Dialog = uc;
            // Ends a nested frame once the dispatcher reaches this background-priority callback.
            Func<object, object> exitFrame = delegate (object f)
            {
                ((DispatcherFrame)f).Continue = false;

                return null;
            };

            Action dispWorker = delegate
            {
                // Create new nested message pump.
                DispatcherFrame nestedFrame = new DispatcherFrame();

                // Dispatch a callback to the current message queue, when getting called,
                // this callback will end the nested message loop.
                // note that the priority of this callback should be lower than the that of UI event messages.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(exitFrame), nestedFrame);

                // pump the nested message loop, the nested message loop will
                // immediately process the messages left inside the message queue.
                Dispatcher.PushFrame(nestedFrame);
            };

            // Each pass sleeps briefly, then on the UI thread pumps one nested frame, which
            // processes pending messages and returns once the queue has drained down to background
            // priority.
            while (this.IsDialogShown)
            {
                Thread.Sleep(50); // must be brief
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    dispWorker();
                }
            }
            // Null if Dialog was cleared without CloseDlg being called.
            return dlgReturnObj;
        }

        /// <summary>
        /// Builds a standard dialog on the UI thread and returns only its result value.
        /// </summary>
        public DlgReturnEnum ShowDialog(DlgTypeEnum dlgType, string title, string title2, string text)
        {
            UserControl uc = null;
            DlgVMBase ctx = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                uc = new Views.Dialogs.Dlg();
                ctx = new DlgVM(dlgType, title, title2, text);
            }));
            return ShowDialog(uc, ctx).Result;
        }

        /// <summary>
        /// Two-string form, passed on with an empty second title.
        /// </summary>
        public DlgReturnEnum ShowDialog(DlgTypeEnum dlgType, string title, string text)
        {
            return ShowDialog(dlgType, title, "", text);
        }

        /// <summary>
        /// Variant whose body is a supplied view instead of text.
        /// </summary>
        public DlgReturnEnum ShowDialog(DlgTypeEnum dlgType, string title, UserControl textView)
        {
            UserControl uc = null;
            DlgVMBase ctx = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                uc = new Views.Dialogs.Dlg();
                ctx = new DlgVM(dlgType, title, textView);
            }));
            return ShowDialog(uc, ctx).Result;
        }
        #endregion
    }
}
