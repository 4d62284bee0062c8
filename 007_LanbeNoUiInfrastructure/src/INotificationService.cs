/*
 * Shows user messages, either at a NotificationLevel or through shortcut methods.
 * NotifyNotImplemented gets the caller's member name from CallerMemberName when it is omitted.
 */
using System.Runtime.CompilerServices;

namespace LanbeNo.Ui.Infrastructure
{
    public interface INotificationService
    {
        bool Show(NotificationLevel level, string message);

        void Error(string message);

        void Warn(string message);

        void Info(string message);

        void NotifyNotImplemented(string message = null, [CallerMemberName] string memberName = null);
    }
}
