/*
 * Prism event delivering SettingStoredEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

    [DebuggerStepThrough]
    public class SettingStoredEvent : PubSubEvent<SettingStoredEventArgs> { }
}
