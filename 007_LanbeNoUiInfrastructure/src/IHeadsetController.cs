/*
 * Declares a headset controller that receives an IHeadsetIntegrationContext through Initialize and
 * then takes call, mute, logon and sound-playback notifications keyed by call id. It reports
 * headset actions through HeadsetEvent.
 */
using System;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IHeadsetController : IDisposable
    {
        event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        bool HasInitialized { get; }
        bool IsFunctional { get; }
        bool HasActiveDevice { get; }

        /// <summary>
        /// Returns a bool. The context supplies notification, health and media-device services and
        /// a per-call state lookup.
        /// </summary>
        bool Initialize(IHeadsetIntegrationContext integrationContext);

        bool IsActiveDeviceMuted();
        void MuteCall(string callId, bool mute);
        void IncomingCall(string callId, string remoteAddress, string remoteName);

        void OutgoingCall(string callId, string remoteAddress, string remoteName);

        void AnsweredCall(string callId);

        void TerminateCall(string callId);

        void HoldCall(string callId);

        void ResumeCall(string callId);
        void LoggedOn();

        void LoggedOff();
        void StartSoundPlayback();

        void StopSoundPlayback();
    }
}
