namespace LanbeNo.Ui.Infrastructure.Events {
    using System;

    /// <summary>
    /// eventargs for the <see cref="GlobalEvents.OnlineState" />
    /// </summary>
    public class OnlineStateEventArgs : EventArgs {

        #region Constructors and Destructors

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="state"></param>
        public OnlineStateEventArgs(OnlineState state) {
            // Only the new state is kept, not the previous one.
            State = state;
        }

        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// This is the online state now in effect.
        /// </summary>
        public OnlineState State { get; }

        #endregion
    }
}
