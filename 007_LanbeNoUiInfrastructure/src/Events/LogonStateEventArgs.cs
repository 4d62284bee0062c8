/*
 * Immutable description of a logon state transition: old and new LogonState, an optional reason
 * text, the initiator and an optional ILoginResult. Two flags let subscribers test the optional
 * parts before reading them, and ToString renders a one-line summary.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

    /// <summary>
    ///     Event arguments for the <see cref="GlobalEvents.LogonDataChangedEvent" /> event.
    /// </summary>
    [DebuggerStepThrough]
    public class LogonStateEventArgs : EventArgs {
        #region Constructors and Destructors

        #region Constructors

        public LogonStateEventArgs(LogonState oldState, LogonState newState, String reasonText,
                                   LoginInitiator initiator, ILoginResult loginResult = null) {
            Initiator = initiator;
            NewState = newState;
            NewStateReasonText = reasonText;
            OldState = oldState;
            LoginResult = loginResult;
        }

        #endregion

        #endregion

        #region Public Properties

        public LoginInitiator Initiator { get;}

        public LogonState NewState { get;}
        public LogonState OldState { get;}

        public String NewStateReasonText { get; }

        /// <summary>
        /// False for both null and empty text; whitespace-only text still counts as a reason.
        /// </summary>
        public bool HasNewStateReason { get { return !String.IsNullOrEmpty(NewStateReasonText); } }

        public ILoginResult LoginResult { get;}

        /// <summary>
        /// loginResult defaults to null, so this is false unless a result was supplied.
        /// </summary>
        public bool HaveLoginResult { get { return LoginResult != null; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initiator X, old A, new B and text t give "X : old-state: A, new-state: B,
        /// NewState-Reason, reason-text: t"; LoginResult is not printed.
        /// </summary>
        public override string ToString() {
            return String.Format("{0} : old-state: {1}, new-state: {2}, NewState-Reason, reason-text: {3}", 
                                   Initiator, OldState, NewState, NewStateReasonText);
        }

        #endregion
    }
}
