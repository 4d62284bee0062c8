using System;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Shows toast notifications and reports clicks on them.
    /// </summary>
    public interface INotificationHelper
    {
        event EventHandler<NotificationClickedEventArgs> Clicked;

        /// <summary>
        /// Shows a toast with the given message and named image.
        /// </summary>
        void ShowToast(string message, string imageName);

        /// <summary>
        /// Create a shortcut on the desktop and start menu if it doesn't already exist.
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when no display name is specified.</exception>
        /// <exception cref="System.NotSupportedException">Thrown when the operating system is anything but Windows 8 or higher.</exception>
        bool TryCreateShortcut(string appDisplayName);
    }
}
