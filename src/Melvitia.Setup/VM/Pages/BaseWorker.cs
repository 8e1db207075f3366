/*
 * A base for background jobs run through BackgroundWorker: Worker sets the thread's UI culture,
 * runs the subclass's DoWorker, records any exception's message instead of letting it escape, and
 * hands itself back as the completion result.
 */
using System;
using System.ComponentModel;

namespace Melvitia.Setup.VM.Pages
{
    public abstract class BaseWorker
    {
        public BaseWorker()
        {
            ClearResults();
        }
        protected virtual void ClearResults()
        {
            ExceptionOccured = false;
            ExceptionMsg = "";
        }

        public bool ExceptionOccured { get; protected set; }
        public string ExceptionMsg { get; protected set; }

        public void Worker(object sender, DoWorkEventArgs e)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = LanguageGlob.SelectedCulture;
                DoWorker(sender, e);
            }
            catch (Exception ex)
            {
                ExceptionOccured = true;
                ExceptionMsg = ex.Message;
            }
            finally
            {
                // Set in finally so completion handlers always receive the worker; they read
                // ExceptionOccured, since the exception is caught here and e.Error stays null.
                e.Result = this;
            }
        }
        public abstract void DoWorker(object sender, DoWorkEventArgs e);
    }
}
