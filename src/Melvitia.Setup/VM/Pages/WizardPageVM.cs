/*
 * A base for wizard steps whose Next and Interrupt buttons hide during an automatic run and whose
 * OnMoveNext records the page into the shared results before allowing the move.
 */
namespace Melvitia.Setup.VM.Pages
{
    public abstract class WizardPageVM : PageVMBase
    {
        public WizardPageVM(MainWindowVM mainWindowVM)
            : base(mainWindowVM)
        {
        }

        public override bool MoveNextBtnVisible { get { return !mainWindowVM.AutoInProgress; } }
        public override bool InterruptBtnVisible { get { return !mainWindowVM.AutoInProgress; } }

        public override bool OnMoveNext(bool success)
        {
            // SuccDone needs both the page's own CanMoveNext and the caller's success flag, so
            // either being false records the page as failed.
            mainWindowVM.Parameters.PageResults.Add(new PageResult()
            {
                PageTitle = this.PageTitle,
                Steps = this.Steps,
                SuccDone = CanMoveNext && success
            });
            return true;
        }
    }
}
