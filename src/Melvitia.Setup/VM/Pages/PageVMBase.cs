/*
 * A base for wizard pages that holds the main window view model, a view, a list of step results
 * and button flags that all default to false. Background work runs on a BackgroundWorker that
 * raises the shared busy counter before starting and lowers it in the completion handler, which
 * first shows any recorded error in a dialog and may then call OnEnter to refresh the page.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.VM.Dialogs;

namespace Melvitia.Setup.VM.Pages
{
    public abstract class PageVMBase : ViewModelBase
    {
        public MainWindowVM mainWindowVM;
        public PageVMBase(MainWindowVM mainWindowVM)
        {
            this.mainWindowVM = mainWindowVM;
            Steps = new List<StepInfo>();
        }

        public abstract string PageTitle { get; }
        public virtual bool MoveBackBtnVisible { get { return false; } }
        public virtual bool MoveNextBtnVisible { get { return false; } }
        public virtual bool StartBtnVisible { get { return false; } }
        public virtual bool InterruptBtnVisible { get { return false; } }
        public virtual bool QuitBtnVisible { get { return false; } }
        public virtual bool CanMoveNext { get { return false; } }
        /// <summary>
        /// Returns true by default so the wizard may advance; WelcomePageVM returns false to stay
        /// on its page.
        /// </summary>
        public virtual bool OnMoveNext(bool success) { return true; }

        public virtual void OnEnter() { }

        public virtual void RunAuto() { }

        public List<StepInfo> Steps { get; private set; }

        public UserControl View { get; protected set; }

        protected void DoAsynchBaseWorkerCompleted(BaseWorker worker)
        {
            DoAsynchBaseWorkerCompleted(worker, BaseWorkerCompleted);
        }

        protected void DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(BaseWorker worker)
        {
            DoAsynchBaseWorkerCompleted(worker, BaseWorkerCompletedFinallyCallsOnEnter);
        }

        /// <summary>
        /// Raises the busy counter once, so a handler passed in directly must call DecBusyCounter
        /// itself to balance it, as both handlers below do in finally.
        /// </summary>
        protected void DoAsynchBaseWorkerCompleted(BaseWorker worker, RunWorkerCompletedEventHandler workerCompleted)
        {
            mainWindowVM.IncBusyCounter();
            mainWindowVM.StepProgress = 0;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += worker.Worker;
            bw.RunWorkerCompleted += workerCompleted;
            // The page goes in as e.Argument; BaseWorker.Worker passes the event args on, so a
            // subclass's DoWorker can read it.
            bw.RunWorkerAsync(this);
        }

        protected void BaseWorkerCompletedShowIfError(RunWorkerCompletedEventArgs e)
        {
            // Relies on BaseWorker.Worker always setting e.Result to itself; any other result
            // would make this cast give null.
            BaseWorker baseWorker = e.Result as BaseWorker;
            if (baseWorker.ExceptionOccured)
            {
                mainWindowVM.ShowDialog(DlgTypeEnum.Error, LocalStr.Error, baseWorker.ExceptionMsg);
            }
        }

        private void BaseWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                BaseWorkerCompletedShowIfError(e);
            }
            finally
            {
                mainWindowVM.DecBusyCounter();
            }
        }

        private void BaseWorkerCompletedFinallyCallsOnEnter(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                BaseWorkerCompletedShowIfError(e);
                OnEnter();
            }
            finally
            {
                mainWindowVM.DecBusyCounter();
            }
        }

        public string CdbName { get { return Rebranding.Rebranding.Instance.Source.CdbName; } }
    }
}
