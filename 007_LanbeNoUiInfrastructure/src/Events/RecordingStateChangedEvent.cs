namespace LanbeNo.Ui.Infrastructure.Events
{
    using Prism.Events;
    using Welnolin.LanbeNo.DataObjects.Classes;

    /// <summary>
    /// Published when a voicemail or recording changes status; the event class is its own
    /// payload.
    /// </summary>
    public class RecordingStateChangedEvent : PubSubEvent<RecordingStateChangedEvent>
    {
        public RecordingStateChangedEvent()
        {
        }

        public RecordingStateChangedEvent(string objectId, MessageStatus status)
        {
            ObjectId = objectId;
            Status = status;
        }

        public string ObjectId { get; }

        public MessageStatus Status { get; }
    }
}
