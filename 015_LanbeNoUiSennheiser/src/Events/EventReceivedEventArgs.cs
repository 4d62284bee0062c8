/*
 * Wraps one received EvtBase packet for EventReceived handlers; the packet is fixed when the
 * instance is constructed.
 */
using System;
using LanbeNo.Ui.Sennheiser.Packages.Events;

namespace LanbeNo.Ui.Sennheiser.Events
{
    public class EventReceivedEventArgs : EventArgs
    {
        public EvtBase Event { get; }

        public EventReceivedEventArgs(EvtBase eventBase)
        {
            Event = eventBase;
        }
    }
}
