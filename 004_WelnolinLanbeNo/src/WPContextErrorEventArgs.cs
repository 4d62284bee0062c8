/*
 * Carries the details of a context error to event handlers: an error class, the WPResult and, when
 * known, the object and member that failed. The localized-message properties forward to the
 * result.
 */
namespace Welnolin.LanbeNo {
    using Welnolin.LanbeNo.Core;
    using Welnolin.LanbeNo.Schema;
    using Welnolin.LanbeNo.Schema.Core;
    using System;

    public sealed class WPContextErrorEventArgs : EventArgs {

        private readonly WPContextErrorClass m_class;
        private readonly object m_caller;
        private readonly string m_callerName;
        private readonly WPResult m_result;

        public WPContextErrorClass ErrorClass {
            get { return m_class; }
        }

        public object FailingObject {
            get { return m_caller; }
        }

        public string FailingObjectMemberName {
            get { return m_callerName; }
        }

        public bool HaveLocalizedMessage {
            get { return m_result.HaveLocalizedText; }
        }

        public string LocalizedMessage {
            get { return m_result.LocalizedText; }
        }

        public WPResult Result {
            get { return m_result; }
        }

        /// <summary>
        /// The caller can be any object; ToString prints only its type name.
        /// </summary>
        internal WPContextErrorEventArgs(WPContextErrorClass @class, WPRequest request, WPResult result, object caller, string callerName) {
            m_class = @class;
            m_result = result;
            m_caller = caller;
            m_callerName = callerName;
        }

        /// <summary>
        /// Wraps the notification as a GeneralError result that uses the message text as both text
        /// and localized text. No failing object or member name is set, so those properties return
        /// null.
        /// </summary>
        internal WPContextErrorEventArgs(SimpleMessageNotification notification, SimpleMessageSeverity severity) {
            m_class = WPContextErrorClass.SimpleMessage;
            m_result = new WPResult(ErrorCode.GeneralError, notification.MessageText, notification.MessageText, null);
        }

        public override string ToString() {
            // The null-conditionals let this run for notification-built args, which print an empty
            // type name.
            return "Class=" + m_class.ToString() + " Result=" + m_result.ToString() + " FailingObject=" + FailingObject?.GetType()?.Name + " FailingObjectMemberName=" + FailingObjectMemberName;
        }
    }
}
