/*
 * Model behind the tray menu, set up by a bool-returning Initialize. It exposes activity buttons
 * and a presence flag, raises an event when either changes, and offers ClearPresence.
 */
using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ISystrayMenuModel : IDisposable
    {
        event EventHandler<EventArgs> ActivityButtonsChanged;
        event EventHandler<EventArgs> HasPresenceSetChanged;

        bool HasPresenceSet { get; }

        bool HasActivityButtons { get; }

        IList<IActivityButton> ActivityButtons { get; }

        bool Initialize();

        void ClearPresence();
    }
}
