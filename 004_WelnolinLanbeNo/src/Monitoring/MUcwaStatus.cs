/*
 * Holds one monitored presence record (activity, availability, location, monitor state and note)
 * that outside code can only read. Each internal setter passes its backing field and the new value
 * to a helper inherited from WPObject.
 */
using Newtonsoft.Json.Linq;

namespace Welnolin.LanbeNo.Monitoring {
    using Presence;
    using static WPContext;

    public sealed class MUcwaStatus : WPObject {
        public const string NAME = "MUcwaStatus";
        string m_activity;
        PresenceStatus m_availability;
        string m_location;
        MonitorState m_monitorState;
        string m_note;

        public string Activity {
            get { return m_activity; }
            // String properties go through SetPropertyEquatable, while the enum-typed ones use
            // SetPropertyComparableStruct.
            internal set { SetPropertyEquatable(ref m_activity, value); }
        }
        public PresenceStatus Availability {
            get { return m_availability; }
            internal set { SetPropertyComparableStruct(ref m_availability, value); }
        }
        public string Location {
            get { return m_location; }
            internal set { SetPropertyEquatable(ref m_location, value); }
        }
        public MonitorState MonitorState {
            get { return m_monitorState; }
            internal set { SetPropertyComparableStruct(ref m_monitorState, value); }
        }
        public string Note {
            get { return m_note; }
            internal set { SetPropertyEquatable(ref m_note, value); }
        }
        /// <summary>
        /// Reports the NAME constant, so every instance gives the same type string.
        /// </summary>
        public override string ObjectType { get { return NAME; } }

        /// <summary>
        /// The internal constructor only forwards the log writer and context to the base, so
        /// instances are made within this assembly.
        /// </summary>
        internal MUcwaStatus(LogWriter log, WPContext cx) : base(log,cx){ }
    }
}
