/*
 * Wraps one message history entry as a read-only item with the actor's name, the local time and
 * the event status, under a new object id.
 */
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin;
using System;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class VoicemailHistoryItem : LanbeNoDataObject, IRecordingHistoryItem
    {
        private readonly MessageDataObjectHistoryEntry _dataObject;

        public VoicemailHistoryItem(MessageDataObjectHistoryEntry entry)
        {
            _dataObject = entry;

            // A new GUID is made on each construction, so two wrappers of the same entry never
            // share an id.
            ObjectId = Guid.NewGuid().ToString();

            // When there is no actor, or the actor has no name, the name is an empty string
            // instead of null.
            CommonName = entry.Actor?.CommonName ?? "";

            LocalTime = entry.Utc.ToLocalTime();
            Status = entry.Event;
        }

        public string CommonName { get; }

        public DateTime LocalTime { get; }

        public MessageStatus Status { get; }
    }
}
