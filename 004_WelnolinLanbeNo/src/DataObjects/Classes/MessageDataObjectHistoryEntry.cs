/*
 * Immutable record of one message event: the actor, the status it reached and the UTC time, with
 * ToString joining the three as "Actor=… Utc=… Event=…".
 */
using System;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public struct MessageDataObjectHistoryEntry
	{
		public readonly DataObjectReference Actor;
		public readonly MessageStatus Event;
		public readonly DateTime Utc;

		/// <summary>
		/// Parameter order (actor, utc, event) differs from the field order.
		/// </summary>
		internal MessageDataObjectHistoryEntry( DataObjectReference actor, DateTime utc, MessageStatus @event )
		{
			Actor = actor;
			Utc = utc;
			Event = @event;
		}

		public override string ToString()
			=> "Actor=" + Actor + " Utc=" + Utc.ToString() + " Event=" + Event;
	}
}
