/*
 * Event data for a hotkey; it carries an optional user token, and HaveState tells whether the
 * token is non-null.
 */
using System;

namespace Welnolin.Runtime.Platform
{
    public sealed class HotKeyEventArgs : EventArgs
    {
        private readonly HotKeyUserToken m_state;

        public bool HaveState => m_state != null;

        public HotKeyUserToken State => m_state;

        internal HotKeyEventArgs(HotKeyUserToken state)
        {
            m_state = state;
        }
    }
}
