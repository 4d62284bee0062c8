/*
 * A recording history entry holding a common name, a local time and a MessageStatus.
 */
using Welnolin.LanbeNo.DataObjects.Classes;
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IRecordingHistoryItem : IEntity
    {
        string CommonName { get; }

        DateTime LocalTime { get; }

        MessageStatus Status { get; }
    }
}
