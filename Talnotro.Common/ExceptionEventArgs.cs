/*
 * Event arguments that carry one exception, set in the constructor and exposed read-only.
 */
using System;

namespace Talnotro.Common
{
    public class ExceptionEventArgs : EventArgs
    {
        private Exception exception;

        public ExceptionEventArgs(Exception exception)
        {
            this.exception = exception;
        }

        public Exception Exception
        {
            get { return this.exception; }
        }
    }
}
