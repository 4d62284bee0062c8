/*
 * Exposes application, presence and active-call state for the taskbar, with property-change
 * notification. It raises events for changes to application state, status description, calls and
 * activity buttons. AnswerCall and HangupCall act on a call chosen by its id, and ClearPresence
 * clears the presence state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Shell;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ITaskbarService : INotifyPropertyChanged, IDisposable
    {
        event EventHandler<ApplicationStateChangedEventArgs> ApplicationStateChanged;
        event EventHandler ApplicationStatusDescriptionChanged;
        event EventHandler<CallEventArgs> CallChanged;

        event EventHandler ActivityButtonsChanged;

        IList<IActivityButton> ActivityButtons { get; }

        SPCallState CallState { get; }

        SPCallDirection CallDirection { get; }

        ICall ActiveCall { get; }

        PresenceStatus PresenceStatus { get; }

        ApplicationState ApplicationStatus { get; }

        string ApplicationStatusDescription { get; }

        void ClearPresence();

        void AnswerCall(string callId);

        void HangupCall(string callId);
    }
}
