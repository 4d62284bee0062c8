/*
 * Carries a newly received SimpleMessage to event handlers; the constructor checks it against null
 * before storing it.
 */
using System;
using JetBrains.Annotations;

namespace Welnolin.LanbeNo.Core
{
    public sealed class SimpleMessageReceivedEventArgs : EventArgs
    {
        private readonly SimpleMessage m_Message;

        public SimpleMessage Message => m_Message;
        internal SimpleMessageReceivedEventArgs([NotNull] SimpleMessage message)
        {
            Constraints.NotNull(message, nameof(message));

            m_Message = message;
        }
    }
}
