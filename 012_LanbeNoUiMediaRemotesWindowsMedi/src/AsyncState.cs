using System;
using System.Threading;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Media.Remotes.WindowsMediaPlayer
{
    /// <summary>
    /// One request's handoff between the waiting caller and the player thread that reports the
    /// result; the event is never reset, so an instance serves a single request.
    /// </summary>
    public class AsyncState
    {
        private readonly ManualResetEventSlim _waitHandle = new ManualResetEventSlim();
        private bool _success;

        /// <summary>
        /// True once Success has been assigned, whatever its value; false on timeout.
        /// </summary>
        public bool Wait(int timeoutSecs)
        {
            return _waitHandle.Wait(TimeSpan.FromSeconds(timeoutSecs));
        }

        public bool Success
        {
            get { return _success; }
            set
            {
                // Stored before Set, so a woken waiter reads the new value.
                _success = value;
                _waitHandle.Set();
            }
        }
    }

    public class AsyncGetMediaState : AsyncState
    {
        public MediaPlayerState State { get; set; }
    }
}
