/*
 * Carries the new server system status to event handlers, fixed at construction.
 */
using System;

namespace Welnolin.LanbeNo.Core
{
    public sealed class ServerSystemStatusChangedEventArgs : EventArgs
    {
        public readonly ServerSystemStatus Status;
        internal ServerSystemStatusChangedEventArgs(ServerSystemStatus status)
        {
            Status = status;
        }
    }
}
