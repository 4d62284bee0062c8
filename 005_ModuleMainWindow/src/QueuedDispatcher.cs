/*
 * Runs actions at once while it is running and queues them while paused, draining the queue when
 * Start resumes it. The lock guards the running flag, so a check and the matching enqueue happen
 * together, and the concurrent queue carries actions between threads. Each action either runs on
 * the calling thread or is sent to the WPF UI dispatcher. Start drains the queue while still
 * holding the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using Welnolin;

namespace ModuleMainWindow
{
    internal sealed class QueuedDispatcher
    {
        private readonly ConcurrentQueue<ActionContext> _queue;
        private readonly LogWriter _log;

        private bool _isRunning;
        private readonly object _lock = new object();

        public QueuedDispatcher(bool autoStart = true)
        {
            _log = Platform.Current.GetLogWriter("UI")[nameof(QueuedDispatcher)];
            _queue = new ConcurrentQueue<ActionContext>();
            // With autoStart left at true, Add runs actions from the moment the object is built,
            // and nothing is queued until Pause.
            _isRunning = autoStart;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (!_isRunning)
                {
                    _isRunning = true;
                    // The drain runs inside the lock, so an Add from another thread waits and
                    // cannot run ahead of queued actions. An Add made from inside a drained action
                    // re-enters the lock on the same thread and runs before the remaining queued
                    // items.
                    ProcessQueue();
                }
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_isRunning)
                {
                    // Pausing only flips the flag. An action already executing finishes, and only
                    // later Adds are queued.
                    _isRunning = false;
                }
            }
        }

        public bool IsRunning => _isRunning;

        public void Add(Action action, bool runOnUiThread = false)
        {
            var fct = new ActionContext(action, runOnUiThread);

            // The running state is read under the lock, but the action runs after the lock is
            // released, so an action that calls Add, Start or Pause on this instance does not block.
            bool execute;
            lock (_lock)
            {
                execute = _isRunning;
                if (execute)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose("IsRunning = [true] executing Action()");
                }
                else
                {
                    if (_log.IsVerboseEnabled) _log.Verbose("IsRunning = [false] queueing action");
                    _queue.Enqueue(fct);
                }
            }

            if (execute)
            {
                fct.Execute();
            }
        }

        /// <summary>
        /// Drains without taking the lock or checking the running flag. Calling it directly runs
        /// queued actions even while paused.
        /// </summary>
        public void ProcessQueue()
        {
            if (_log.IsVerboseEnabled) _log.Verbose("Processing queue");

            while (_queue.TryDequeue(out var fct))
            {
                fct.Execute();
            }
        }

        private class ActionContext
        {
            private Action Action { get; }
            private readonly bool _runOnUiThread;

            public ActionContext(Action action, bool runOnUiThread = false)
            {
                Action = action;
                _runOnUiThread = runOnUiThread;
            }

            public void Execute()
            {
                var dispatcher = Application.Current.Dispatcher;

                if (_runOnUiThread)
                {
                    // On the UI thread the action runs directly. From any other thread,
                    // Dispatcher.Invoke blocks the caller until the UI thread has run it.
                    if (dispatcher.CheckAccess())
                    {
                        Action.Invoke();
                    }
                    else
                    {
                        dispatcher.Invoke(Action);
                    }
                }
                else
                {
                    // Actions not flagged for the UI thread run on whichever thread called Add,
                    // Start or ProcessQueue.
                    Action.Invoke();
                }
            }
        }
    }
}
