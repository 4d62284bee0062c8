/*
 * Declares the call-control operations shared by call party members and group calls: dialing a
 * URI, answering with optional whisper options, hangup, park, pick, DTMF, transfer to a party
 * member or blind transfer to a string destination, conferencing, and asynchronous recording
 * control.
 */
using System;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallMethods
    {
        void MakeCall(Uri destination);
        void Hangup();
        void Answer(WhisperOptions whisper = null);
        void ParkCall();
        void UnparkCall();
        void PickCall();
        void SendDtmf(string digit, bool enableUserFeedback);
        void TransferTo(ICallPartyMember partyMemberDestination);
        void BlindTransferTo(string destination);
        void CreateConference();
        Task StartRecordingAsync();
        Task StopRecordingAsync();
        Task SuspendRecordingAsync();
        Task ResumeRecordingAsync();
    }
}
