/*
 * Defines the exception type raised when downloading a message fails.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Exceptions
{
    public class DownloadMessageFailedException : Exception
    {
        
        public DownloadMessageFailedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so its own message and stack trace stay
        /// available.
        /// </summary>
        public DownloadMessageFailedException(string message, Exception sourceException)
            : base(message, sourceException)
        {
        }
    }
}
