/*
 * Carries the exception that ended a download to FileDownloader's Error subscribers.
 */
using System;

namespace Updater
{
    public class ErrorEventArgs : EventArgs
    {
        private Exception _exception;

        public Exception Exception
        {
            get { return _exception; }
            set { _exception = value; }
        }
    }
}
