/*
 * Gives asynchronous headset operations a one-shot completion signal. A caller starts an operation
 * and blocks in WaitForResponse until other code assigns Success, which stores the result and
 * releases the wait. Subclasses only add data carried with the signal, such as the call id, the
 * remote party or the mute flag.
 */
using System;
using System.Threading;
using Welnolin;

namespace LanbeNo.Ui.Jabra {
	public class AsyncState {
		readonly ManualResetEventSlim _waitHandle;
		public AsyncState() {
			_waitHandle = new ManualResetEventSlim();
		}

		/// <summary>
		/// Returns whether the signal arrived, not the operation's result; read Success afterwards.
		/// A timeout or a thrown exception gives false, and the exception is logged rather than
		/// rethrown.
		/// </summary>
		public bool WaitForResponse(int timeoutSecs = 5) {
			try {
				return _waitHandle.Wait(TimeSpan.FromSeconds(timeoutSecs));
			} catch (Exception ex) {
				Platform.Current.GetLogWriter("headset")["Jabra"].Error("Exception while waiting for async operation", ex);
			}
			return false;
		}

		bool _success;
		public bool Success {
			get { return _success; }
			set {
				// The result is stored before Set, so a waiter woken by Set reads the new value.
				// Nothing resets the event, so each instance serves one operation.
				_success = value;
				_waitHandle.Set();
			}
		}
	}

	public abstract class AsyncCallState : AsyncState {
		public string CallId { get; set; }
	}

	public class InitializerState : AsyncState { }
	public class UninitializeState : AsyncState { }
    public class MuteCallState : AsyncCallState { public bool Mute { get; set; } }
	public class IncomingCallState : AsyncCallState {
		public string RemoteAddress { get; set; }
		public string RemoteName { get; set; }
	}
	public class OutgoingCallState : AsyncCallState {
		public string RemoteAddress { get; set; }
		public string RemoteName { get; set; }
	}
	public class AnsweredCallState : AsyncCallState { }
	public class TerminateCallState : AsyncCallState { }
	public class HoldCallState : AsyncCallState { }
	public class ResumeCallState : AsyncCallState { }
    public class StartSoundPlaybackState : AsyncState { }
    public class StopSoundPlaybackState : AsyncState { }
    public class IsActiveDeviceMutedState : AsyncState { }
}
