/*
 * Gives the systray menu the taskbar service's activity buttons and a flag telling whether a busy
 * presence is set, and relays changes to both as events. Nothing is connected until Initialize
 * resolves ITaskbarService from the Unity container, takes its buttons, subscribes to its
 * notifications and computes the flag. Initialize returns false when no service was resolved.
 * Later button-list notifications replace ActivityButtons with a copy, and PresenceStatus changes
 * reach HasPresenceSet through LanbeNoObject.RunOnUiThread. Dispose unsubscribes, disposes the
 * service and the buttons, and drops the container.
 */
using Unity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui
{
    /// <summary>
    /// Provides the activity buttons of the taskbar service to the systray menu, and whether a
    /// presence is set that can be cleared
    /// </summary>
    public class SystrayMenuModel : ISystrayMenuModel, IDisposable
    {
        private Boolean _disposed = false;
        private IUnityContainer _container;
        private IList<IActivityButton> _activityButtons;
        private ITaskbarService _taskbarService;
        private Boolean _hasPresenceSet;

        public SystrayMenuModel(IUnityContainer container)
        {
            _container = container;
            _activityButtons = new List<IActivityButton>();
        }
        
        public event EventHandler<EventArgs> ActivityButtonsChanged;
        public event EventHandler<EventArgs> HasPresenceSetChanged;
        
        /// <summary>
        /// Raises HasPresenceSetChanged only on a real change: false to true raises it, true to
        /// true does not.
        /// </summary>
        public Boolean HasPresenceSet
        {
            get { return _hasPresenceSet; }
            private set
            {
                if (value != _hasPresenceSet)
                {
                    _hasPresenceSet = value;
                    var handler = HasPresenceSetChanged;
                    handler?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Boolean HasActivityButtons
        {
            // False for an empty list and for null, which is the state after Dispose.
            get { return _activityButtons?.Any() == true; }
        }

        public IList<IActivityButton> ActivityButtons
        {
            get { return _activityButtons; }
            private set
            {
                // This is a reference comparison. When the service returns a list, the ToList copy
                // made in OnActivityButtonsChanged is a new instance, so every service
                // notification raises ActivityButtonsChanged.
                if (_activityButtons != value)
                {
                    _activityButtons = value;
                    var handler = ActivityButtonsChanged;
                    handler?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Boolean Initialize()
        {
            var container = _container;
            if (container != null)
            {
                // The field is assigned even when resolution yields null, so the return value
                // reports whether a service was obtained.
                var taskbarService = _taskbarService = container.Resolve<ITaskbarService>();
                if (taskbarService != null)
                {
                    // The first assignment keeps the service's own list rather than a copy.
                    ActivityButtons = taskbarService.ActivityButtons;
                    taskbarService.ActivityButtonsChanged += OnActivityButtonsChanged;
                    taskbarService.PropertyChanged += OnTaskbarServicePropertyChanged;
                    // Sets the starting flag so the menu reflects the current presence before any
                    // notification arrives.
                    SetHasPresenceSet(taskbarService);
                }
            }

            return _taskbarService != null;
        }

        public void ClearPresence()
        {
            _taskbarService?.ClearPresence();
        }
        
        private void OnActivityButtonsChanged(Object sender, EventArgs e)
        {
            // Dispose clears the field through Interlocked.Exchange; reading it once into a local
            // keeps the check and the use on the same instance.
            var taskbarService = _taskbarService;
            if (taskbarService == null)
            {
                return;
            }
            ActivityButtons = taskbarService.ActivityButtons?.ToList();
        }

        private void OnTaskbarServicePropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            var taskbarService = _taskbarService;
            // Only PresenceStatus changes matter. The update is handed to RunOnUiThread together
            // with the service, rather than run in this handler.
            if (taskbarService != null && e.PropertyName == "PresenceStatus")
                LanbeNoObject.RunOnUiThread(SetHasPresenceSet, taskbarService, nameof(OnTaskbarServicePropertyChanged));
        }

        /// <summary>
        /// As for the taskbar's Clear button: a busy presence is one set that can be cleared.
        /// </summary>
        private void SetHasPresenceSet(ITaskbarService taskbarService)
        {
            // Only Busy counts as set; any other status gives false.
            HasPresenceSet = taskbarService.PresenceStatus == Welnolin.LanbeNo.Presence.PresenceStatus.Busy;
        }

        protected virtual void Dispose(Boolean dispose)
        {
            if (_disposed)
            {
                return;
            }

            if (dispose)
            {
                // Takes the service and nulls the field in one atomic step, so handlers that read
                // the field afterwards see null and return.
                var taskbarService = Interlocked.Exchange(ref _taskbarService, null);
                if (taskbarService != null)
                {
                    taskbarService.ActivityButtonsChanged -= OnActivityButtonsChanged;
                    taskbarService.PropertyChanged -= OnTaskbarServicePropertyChanged;
                    taskbarService.Dispose();
                }

                // The snapshot is taken before the list is cleared and nulled, so the buttons can
                // still be disposed afterwards.
                var buttons = _activityButtons?.ToArray();
                _activityButtons?.Clear();
                _activityButtons = null;
                if (buttons?.Any() == true)
                {
                    // Clean up the activity buttons
                    foreach (IDisposable button in buttons)
                    {
                        button?.Dispose();
                    }
                }
                _container = null;
            }

            _disposed = dispose;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
