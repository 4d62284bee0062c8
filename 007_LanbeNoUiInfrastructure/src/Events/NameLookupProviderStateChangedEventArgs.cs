/*
 * Immutable payload reporting a new NameLookupProviderState, with Success derived from it.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

    /// <summary>
    /// A placeholder for a event-arg
    /// </summary>
    [DebuggerStepThrough]
    public class NameLookupProviderStateChangedEventArgs : System.EventArgs {
        #region Constructors and Destructors

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="newState"></param>
        public NameLookupProviderStateChangedEventArgs(NameLookupProviderState newState) {
            State = newState;
        }

        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// Set once by the constructor and never changed afterwards.
        /// </summary>
        public NameLookupProviderState State { get;}

        /// <summary>
        /// Success means exactly State == Initialized; every other state, whatever its meaning,
        /// reports false.
        /// </summary>
        public Boolean Success {
            get { return State == NameLookupProviderState.Initialized; }
        }

        #endregion
    }
}
