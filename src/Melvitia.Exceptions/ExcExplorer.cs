/*
 * Builds one debug text for an exception and its chain of inner exceptions: FullDebug walks from
 * the outer exception inward, writing each one's type name, message and stack trace.
 */
using System;
using System.Text;

namespace Melvitia.Exceptions
{
    /// <summary>
    /// Describes an exception with the whole chain of its inner exceptions.
    /// </summary>
    public class ExcExplorer
    {
        private readonly Exception exception;

        public ExcExplorer(Exception exception)
        {
            this.exception = exception;
        }

        public string FullDebug
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                int level = 0;
                // Level 0 is the outer exception, so two nested inner exceptions get headers 1 and
                // 2; a null exception gives an empty string.
                for (Exception e = exception; e != null; e = e.InnerException, level++)
                {
                    if (level > 0)
                    {
                        sb.AppendLine().AppendLine(string.Format("Inner exception ({0}):", level));
                    }
                    sb.AppendLine(string.Format("{0}: {1}", e.GetType().FullName, e.Message));
                    if (e.StackTrace != null)
                    {
                        sb.AppendLine(e.StackTrace);
                    }
                }
                return sb.ToString();
            }
        }
    }
}
