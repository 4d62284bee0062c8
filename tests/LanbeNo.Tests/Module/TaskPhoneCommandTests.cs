using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using ModuleMainWindow;
using Welnolin.LanbeNo.Softphone;
using Xunit;

namespace LanbeNo.Tests.Module
{
    public class TaskPhoneCommandTests
    {
        /// <summary>
        /// Records what the taskbar buttons tell the call.
        /// </summary>
        private sealed class RecordingCall : ICallMethods
        {
            /// <summary>
            /// Each call is recorded by name, so tests can compare the exact sequence.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public void MakeCall(Uri destination) => Calls.Add("MakeCall");
            public void Hangup() => Calls.Add("Hangup");
            public void Answer(WhisperOptions whisper = null) => Calls.Add("Answer");
            public void ParkCall() => Calls.Add("ParkCall");
            public void UnparkCall() => Calls.Add("UnparkCall");
            public void PickCall() => Calls.Add("PickCall");
            public void SendDtmf(string digit, bool enableUserFeedback) => Calls.Add("Dtmf " + digit);
            public void TransferTo(ICallPartyMember partyMemberDestination) => Calls.Add("TransferTo");
            public void BlindTransferTo(string destination) => Calls.Add("BlindTransferTo " + destination);
            public void CreateConference() => Calls.Add("CreateConference");
            public Task StartRecordingAsync() => Task.CompletedTask;
            public Task StopRecordingAsync() => Task.CompletedTask;
            public Task SuspendRecordingAsync() => Task.CompletedTask;
            public Task ResumeRecordingAsync() => Task.CompletedTask;
        }

        [Fact]
        public void AnswerButtonAnswersOnlyAnInboundCallInTheCheckedState()
        {
            var call = new RecordingCall();
            // Execute checks the state itself: an outbound call or a command without state answers
            // nothing.
            new TaskAnswerCommand(call, SPCallState.Connected, SPCallDirection.Outbound).Execute(null);
            new TaskAnswerCommand(call).Execute(null);
            Assert.Empty(call.Calls);

            var answer = new TaskAnswerCommand(call, SPCallState.Connected, SPCallDirection.Inbound);
            // A connected inbound call is the state in which answering is allowed.
            Assert.True(answer.CanExecute(null));
            answer.Execute(null);
            Assert.Equal(new[] { "Answer" }, call.Calls);
        }

        [Fact]
        public void HangUpButtonHangsUpUntilTheCallIsDisconnected()
        {
            var call = new RecordingCall();
            // A disconnected call is not hung up again.
            new TaskHangUpCommand(call, SPCallState.Disconnected, SPCallDirection.Inbound).Execute(null);
            Assert.Empty(call.Calls);

            new TaskHangUpCommand(call, SPCallState.Ringing, SPCallDirection.Inbound).Execute(null);
            Assert.Equal(new[] { "Hangup" }, call.Calls);
            // With no call and no state, hanging up is disabled.
            Assert.False(new TaskHangUpCommand().CanExecute(null));
        }
    }
}
