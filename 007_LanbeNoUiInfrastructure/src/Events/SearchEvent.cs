/*
 * Prism event delivering ISearchEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

    [DebuggerStepThrough]
    public class SearchEvent : PubSubEvent<ISearchEventArgs> { }
}
