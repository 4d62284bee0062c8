/*
 * Lets one thread block until another reports how an operation ended, optionally with a result
 * value. A waiter calls Wait, which blocks on a manual-reset event until Complete or the generic
 * Result setter signals it or the timeout passes, then reads WasSuccess and Result. The event is
 * never reset, so after it is signalled every later Wait returns true at once. The subclasses only
 * add call or device data carried with the outcome.
 */
using System;
using System.Threading;
using Welnolin;

namespace LanbeNo.Ui.Sennheiser
{
    // ReSharper disable once ClassCanBeSealed.Global
    public class AsyncState<T>
    {
        private T _result;

        /// <summary>
        /// Returns false on timeout or when waiting throws, which is logged. True means only that
        /// the event was set, so the outcome still has to be read from WasSuccess.
        /// </summary>
        public bool Wait(int timeoutSecs = 5)
        {
            try
            {
                return _waitHandle.Wait(TimeSpan.FromSeconds(timeoutSecs));
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("Sennheiser").Error("Exception while waiting for async operation", ex);
                return false;
            }
        }

        /// <summary>
        /// WasSuccess is stored before Result because the Result setter releases waiters; the
        /// reverse order could let a waiter read the old flag.
        /// </summary>
        public void Complete(bool success, T result)
        {
            WasSuccess = success;
            Result = result;
        }

        public bool WasSuccess { get; private set; }

        public T Result
        {
            get => _result;
            // Setting Result directly also releases waiters but leaves WasSuccess at whatever it
            // was before, which is false unless Complete set it earlier.
            set
            {
                _result = value;
                _waitHandle.Set();
            }
        }

        private readonly ManualResetEventSlim _waitHandle = new ManualResetEventSlim();
    }

    // ReSharper disable once ClassCanBeSealed.Global
    public class AsyncState
    {
        public bool Wait(int timeoutSecs = 5)
        {
            try
            {
                return _waitHandle.Wait(TimeSpan.FromSeconds(timeoutSecs));
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("Sennheiser").Error("Exception while waiting for async operation", ex);
                return false;
            }
        }

        /// <summary>
        /// The flag is stored before Set so released waiters see it.
        /// </summary>
        public void Complete(bool success)
        {
            WasSuccess = success;
            _waitHandle.Set();
        }

        public bool WasSuccess { get; private set; }

        private readonly ManualResetEventSlim _waitHandle = new ManualResetEventSlim();
    }

    public abstract class AsyncCallState : AsyncState
    {
        public string CallId { get; set; }
    }

    // ReSharper disable once ClassCanBeSealed.Global
    public class InitializerState : AsyncState<bool> { }

    public class MuteCallState : AsyncCallState
    {
        public bool Mute { get; set; }
    }

    public class IncomingCallState : AsyncCallState
    {
        public string RemoteAddress { get; set; }
        public string RemoteName { get; set; }
    }

    public class OutgoingCallState : AsyncCallState
    {
        public string RemoteAddress { get; set; }
        public string RemoteName { get; set; }
    }

    public class AnsweredCallState : AsyncCallState { }
    public class TerminateCallState : AsyncCallState { }
    public class HoldCallState : AsyncCallState { }
    public class ResumeCallState : AsyncCallState { }

    public class StartSoundPlaybackState : AsyncState { }

    public class StopSoundPlaybackState : AsyncState { }

    // ReSharper disable once ClassCanBeSealed.Global
    public class IsActiveDeviceMutedState : AsyncState<bool> { }
}
