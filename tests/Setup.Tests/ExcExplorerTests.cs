/*
 * Checks that ExcExplorer.FullDebug shows the type and message of the outer and the inner
 * exception, and the stack trace.
 */
using System;
using Melvitia.Exceptions;
using Xunit;

namespace Setup.Tests
{
    public class ExcExplorerTests
    {
        [Fact]
        public void FullDebugHoldsTheInnerExceptionsTypeAndMessage()
        {
            Exception ex;
            try
            {
                // The exception is thrown and caught so it carries a stack trace, which is why the
                // test method's name must appear in FullDebug.
                throw new InvalidOperationException("outer failure", new ArgumentException("inner cause"));
            }
            catch (Exception e)
            {
                ex = e;
            }

            string text = new ExcExplorer(ex).FullDebug;

            Assert.Contains("System.InvalidOperationException: outer failure", text);
            Assert.Contains("System.ArgumentException: inner cause", text);
            Assert.Contains(nameof(FullDebugHoldsTheInnerExceptionsTypeAndMessage), text);
        }
    }
}
