/*
 * A serializable exception type that carries a message and, optionally, the exception that caused
 * it.
 */
using System;

namespace LanbeNo.Ui.OutlookInterop
{
    #region Serialization

    [Serializable]
    public class OutlookLoadContactFailedException : Exception
    {
        public OutlookLoadContactFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Passes e to the base class as InnerException, so the original failure stays available.
        /// </summary>
        public OutlookLoadContactFailedException(string message, Exception e) : base(message, e)
        {
        }
    }

    #endregion
}
