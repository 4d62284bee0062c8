namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// The party that is now the active party of a call.
    /// </summary>
    public class ActiveCallPartyChangedEventArgs : EventArgs
    {
        public ActiveCallPartyChangedEventArgs(ICallPartyMember activeParty)
        {
            ActiveParty = activeParty;
        }

        public ICallPartyMember ActiveParty { get; }
    }
}
