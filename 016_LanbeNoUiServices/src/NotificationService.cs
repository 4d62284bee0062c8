/*
 * Shows desktop toast notifications through a helper loaded at runtime from an assembly in the
 * entry executable's directory. The constructor creates a background synchronization context and
 * posts the loading onto it, so Show returns false until that load has stored a helper. Show posts
 * each message to the same context, where EnqueueMessage adds it to a locked list and SendAsync
 * drains the list in batches, using an interlocked flag so that only one drain loop runs at a
 * time. Clicking a toast publishes an ActivateApplicationEvent through the client context's event
 * aggregator, asking for the main view to be activated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Welnolin;
using Welnolin.Log;
using Welnolin.Threading;

using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
namespace LanbeNo.Ui.Services
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Pending toasts, guarded by locking the list itself; EnqueueMessage adds to it and
        /// SendAsync takes everything out at once.
        /// </summary>
        private readonly List<NotificationItem> _messageQueue = new List<NotificationItem>();

        private readonly LogWriter _log;
        private readonly DirectoryInfo _applicationDirectory;
        private readonly SynchronizationContext _syncContext;

        [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
        private INotificationHelper _notificationHelper = null;

        [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer"), SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        private int _isRunning = 0;

        public NotificationService()
        {
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.LanbeNo)[nameof(NotificationService)];

            string entryAssemblyLocation = Assembly.GetEntryAssembly().Location;
            _applicationDirectory = new DirectoryInfo(Path.GetDirectoryName(entryAssemblyLocation));

            _syncContext = Platform.Current.CreateSynchronizationContext(SynchronizationContextKind.Background, "NotificationManager");

            // Loading runs later on the background context rather than in the constructor, so Show
            // calls made before it finishes return false and their messages are lost.
            _syncContext.Post(LoadNotificationsDll, null);
        }

        private void LoadNotificationsDll(object state = null)
        {
            try
            {
                const string NotificationsDll = "LanbeNo.Ui.Notifications.dll";

                _log.Info($"Loading external Notifications-DLL '{NotificationsDll}'.");

                string path = Path.Combine(_applicationDirectory.FullName, NotificationsDll);

                // With the DLL missing the helper stays null, so every later Show returns false.
                if (!File.Exists(path))
                {
                    _log.Error($"Failed to load Notifications dll because {path} does not exist");

                    return;
                }

                Assembly assembly = Assembly.LoadFrom(path);

                _log.Info("Finding implementation of notification helper in assembly..");
                Type wantedType = typeof(INotificationHelper);

                // Takes the first type that can be assigned to INotificationHelper, in the order
                // GetTypes returns them.
                Type helperType = assembly.GetTypes().FirstOrDefault(t => wantedType.IsAssignableFrom(t));

                if (helperType == null)
                {
                    _log.Warn($"{assembly.FullName} does not seem to contain an implementation of {nameof(INotificationHelper)}");
                    return;
                }

                _log.Info("Creating instance.");
                // Needs a public parameterless constructor; without one Activator throws and the
                // catch below leaves the helper null.
                INotificationHelper helper = Activator.CreateInstance(helperType) as INotificationHelper;
                if (helper == null)
                {
                    _log.Warn($"Failed to create instance of {helperType.FullName}");
                    return;
                }

                _notificationHelper = helper;

                if (_notificationHelper == null)
                {
                    _log.Warn("Failed to create instance of type LanbeNo.Ui.Notifications.NotficationHelper");

                    return;
                }

                _log.Info("Instance created.");

                _log.Info("Creating shortcut");
                string shortcutName = "LanbeNo";
                // The result of TryCreateShortcut is not checked; loading goes on and the Clicked
                // handler is attached either way.
                _notificationHelper.TryCreateShortcut(shortcutName);

                _log.Info("Shortcut created, Notifications Service initialized.");
                _notificationHelper.Clicked += NotificationHelper_Clicked;
            }
            catch (Exception ex)
            {
                // Any exception during loading leaves the service with no helper, which turns
                // every Show into a no-op that returns false.
                _notificationHelper = null;

                _log.Critical($"Exception when loading DLL, {ex.HResult.ToString(NumberFormatInfo.InvariantInfo)} '{ex.Message}'.");
                _log.Critical($"StackTrace: {ex.StackTrace}");
            }
        }

        private void NotificationHelper_Clicked(object sender, NotificationClickedEventArgs e)
        {
            IEventAggregator events = ClientService.ClientContext.EventAggregator;
            // The null-conditional only covers a missing event aggregator; the event asks for the
            // main view to be activated even if it is already open.
            events?.GetEvent<ActivateApplicationEvent>().Publish(new ActivateApplicationEventArgs
            {
                ForceActivateMainView = true
            });
        }

        /// <summary>
        /// None gives no image, the four known levels each map to their own image path, and any
        /// other value falls back to a logo file name.
        /// </summary>
        private static string ImageNameFromNotificatonLevel(NotificationLevel level)
        {
            switch (level)
            {
                case NotificationLevel.None:
                    return null;

                case NotificationLevel.Default:
                    return "Images/toast_logo.png";

                case NotificationLevel.Information:
                    return "Images/toast_information.png";

                case NotificationLevel.Warning:
                    return "Images/toast_warning.png";

                case NotificationLevel.Error:
                    return "Images/toast_error.png";
            }

            return "toast_logo.png";
        }

        public void Info(string message)
        {
            Show(NotificationLevel.Information, message);
        }

        public void Error(string message)
        {
            Show(NotificationLevel.Error, message);
        }

        public void Warn(string message)
        {
            Show(NotificationLevel.Warning, message);
        }

        /// <summary>
        /// CallerMemberName fills memberName with the caller's name, so a call from a member named
        /// Save with no message shows the warning "Save : Still needs to be implemented..".
        /// </summary>
        public void NotifyNotImplemented(string message = null, [CallerMemberName]string memberName = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    string notImplementedMessage = memberName + " : Still needs to be implemented..";
                    Warn(notImplementedMessage);
                }
                else
                {
                    Warn(message);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception when attempting to show a toast.", ex);
            }
        }

        /// <summary>
        /// Runs on the background context because Show posts it there; it queues the item and then
        /// tries to start a drain.
        /// </summary>
        private void EnqueueMessage(object state)
        {
            var item = (NotificationItem)state;
            lock (_messageQueue)
            {
                _messageQueue.Add(item);
            }

            SendAsync();
        }

        private void SendAsync()
        {
            // Sets the flag to 1 only if it was 0; if another drain already holds it, this call
            // returns and that loop picks up the new item on its next pass.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) == 1)
            {
                return;
            }

            try
            {
                // Each pass takes a snapshot and clears the queue under the lock, then shows
                // toasts outside it so EnqueueMessage is not blocked; the loop ends only when a
                // snapshot comes back empty.
                while (true)
                {
                    NotificationItem[] items;
                    lock (_messageQueue)
                    {
                        items = _messageQueue.ToArray();
                        _messageQueue.Clear();

                        if (items.Any() == false)
                        {
                            // Semaphore says we are running, still no more items in the queue
                            return;
                        }
                    }

                    foreach (NotificationItem item in items)
                    {
                        ShowToast(item);
                    }
                }
            }
            finally
            {
                // Reset in finally so the flag is released even when the loop exits through an
                // exception, letting the next EnqueueMessage start a new drain.
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }

        private void ShowToast(NotificationItem item)
        {
            // Copied to a local so a concurrent reset of the field to null cannot slip in between
            // the null check and the call.
            INotificationHelper helper = _notificationHelper;
            if (helper != null)
            {
                try
                {
                    // Failures inside the helper are logged per item, so one bad toast does not
                    // stop the rest of the batch.
                    helper.ShowToast(item.Message, ImageNameFromNotificatonLevel(item.Level));
                }
                catch (Exception ex)
                {
                    _log.Error("Exception when attempting to show a toast.", ex);
                }
            }
        }

        public bool Show(NotificationLevel level, string message)
        {
            // Returning true only means the message was queued; the toast itself is shown later on
            // the background context.
            if (_notificationHelper == null)
            {
                return false;
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug($"Show({level}, '{message}')");
            }

            var item = new NotificationItem
            {
                Level = level,
                Message = message
            };

            _syncContext.Post(EnqueueMessage, item);

            return true;
        }

        private class NotificationItem
        {
            public NotificationLevel Level { get; set; }

            public string Message { get; set; }
        }
    }
}
