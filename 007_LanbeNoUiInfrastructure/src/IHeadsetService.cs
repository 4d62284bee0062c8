/*
 * Declares a headset service that is turned on with Activate and off with Deactivate. It takes
 * call lifecycle notifications keyed by call id, plus mute, logon and sound-playback changes, and
 * raises HeadsetEvent. It also answers queries about loaded devices, active devices and their mute
 * state.
 */
using System;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IHeadsetService : IDisposable
    {
        bool IsActive { get; }
        int DevicesLoaded { get; }

        event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        void Activate();

        void Deactivate();

        #region Call actions

        void IncomingCall(string callId, string remoteAddress, string remoteName);

        void OutgoingCall(string callId, string remoteAddress, string remoteName);

        void CallAnswered(string callId);

        void CallTerminated(string callId);

        void CallHeld(string callId);

        void CallResumed(string callId);

        #endregion

        void MuteCall(string callId, bool mute);

        void LoggedOn();

        void LoggedOff();

        void StartSoundPlayback();

        void StopSoundPlayback();

        bool HasActiveDevices();

        bool IsAnyActiveDevicesMuted();

        bool IsHeadsetActive(string headset);
    }
}
