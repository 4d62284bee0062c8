/*
 * Immutable payload pairing a UiActionType with optional untyped data for that action.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

    [DebuggerStepThrough]
    public class UiActionTypeEventArgs : EventArgs {
        #region Constructors and Destructors

        #region Constructors

        public UiActionTypeEventArgs(UiActionType actionType, Object actionData = null) {
            ActionType = actionType;
            ActionData = actionData;
        }

        #endregion

        #endregion

        #region Public Properties

        public UiActionType ActionType { get;}

        /// <summary>
        /// Null when no data was passed; subscribers must cast it to whatever type the action
        /// expects.
        /// </summary>
        public object ActionData { get; }

        #endregion
    }
}
