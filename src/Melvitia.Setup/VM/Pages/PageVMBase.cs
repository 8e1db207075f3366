using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace Melvitia.Setup.VM.Pages
{
    public abstract class PageVMBase : Melvitia.GUICompoment.MVVMCommon.ViewModelBase
    {
        public Setup.VM.MainWindowVM mainWindowVM;
        public PageVMBase(Setup.VM.MainWindowVM mainWindowVM)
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
        public virtual bool OnMoveNext(bool success) { return true; }

        public virtual void OnEnter() { }

        public virtual void RunAuto() { }

        public List<StepInfo> Steps { get; private set; }

        public UserControl View { get; protected set; }

        protected void DoAsynchBaseWorkerCompleted(Setup.VM.Pages.BaseWorker worker)
        {
            DoAsynchBaseWorkerCompleted(worker, BaseWorkerCompleted);
        }

        protected void DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(Setup.VM.Pages.BaseWorker worker)
        {
            DoAsynchBaseWorkerCompleted(worker, BaseWorkerCompletedFinallyCallsOnEnter);
        }

        protected void DoAsynchBaseWorkerCompleted(Setup.VM.Pages.BaseWorker worker, RunWorkerCompletedEventHandler workerCompleted)
        {
            mainWindowVM.IncBusyCounter();
            mainWindowVM.StepProgress = 0;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(worker.Worker);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerCompleted);
            bw.RunWorkerAsync(this);
        }

        protected void BaseWorkerCompletedShowIfError(RunWorkerCompletedEventArgs e)
        {
            BaseWorker baseWorker = e.Result as BaseWorker;
            if (baseWorker.ExceptionOccured)
            {
                mainWindowVM.ShowDialog(Setup.VM.Dialogs.DlgTypeEnum.Error, Setup.LocalStr.Error, baseWorker.ExceptionMsg);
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

        public string CdbName { get { return Melvitia.Setup.Rebranding.Rebranding.Instance.Source.CdbName; } }
    }
}
