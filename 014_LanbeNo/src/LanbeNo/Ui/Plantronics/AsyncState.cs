/*
 * Lets one side of an asynchronous operation wait until the other side reports its outcome. The
 * caller blocks in WaitForResponse, and assigning Success records the result and releases that
 * wait. Subclasses carry per-operation data, such as a call id or mute flag.
 */
using System;
using System.Threading;
using Welnolin;

namespace LanbeNo.Ui.Plantronics
{
    // https://developer.plantronics.com/blog/2020/07/29/net-async-api-and-usage-tips
    public abstract class AsyncState
    {
        private readonly ManualResetEventSlim _waitHandle;
        private bool _success;

        protected AsyncState()
        {
            _waitHandle = new ManualResetEventSlim();
        }

        /// <summary>
        /// Returns true if Success was assigned within timeoutSecs. It returns false on a timeout
        /// or on a logged exception. True only means a reply arrived, so check Success for the
        /// outcome itself.
        /// </summary>
        public bool WaitForResponse(int timeoutSecs = 5)
        {
            try
            {
                var ret = _waitHandle.Wait(TimeSpan.FromSeconds(timeoutSecs));

                return ret;
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("Plantronics").Error("Exception while waiting for async operation", ex);
            }

            return false;
        }

        public bool Success
        {
            get => _success;
            set
            {
                _success = value;
                // The event is never reset, so each instance signals once. After this, every wait
                // on the instance returns true immediately.
                _waitHandle.Set();
            }
        }
    }

    public abstract class AsyncCallState : AsyncState
    {
        public string CallId { get; set; }
    }

    public class InitializerState : AsyncState
    {
    }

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

    public class AnsweredCallState : AsyncCallState
    {
    }

    public class TerminateCallState : AsyncCallState
    {
    }

    public class HoldCallState : AsyncCallState
    {
    }

    public class ResumeCallState : AsyncCallState
    {
    }

    public class StartSoundPlaybackState : AsyncState
    {
    }

    public class StopSoundPlaybackState : AsyncState
    {
    }

    public class IsActiveDeviceMutedState : AsyncState
    {
    }
}
