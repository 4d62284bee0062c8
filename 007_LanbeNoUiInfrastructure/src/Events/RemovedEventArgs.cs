/*
 * Event arguments type with no members beyond those of EventArgs.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    public class RemovedEventArgs : EventArgs {
        #region Constructors and Destructors

        #region Constructors

        public RemovedEventArgs() {}

        #endregion

        #endregion
    }
}
