using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

    /// <summary>
    ///     eventargs for the event <see cref="GlobalEvents.ShutdownEvent" />
    /// </summary>
    [DebuggerStepThrough]
    public class ShutdownEventArgs : EventArgs {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ShutdownEventArgs() { }

        #endregion
    }
}
