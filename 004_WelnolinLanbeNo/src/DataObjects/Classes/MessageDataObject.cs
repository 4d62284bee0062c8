/*
 * Represents a message data object. Read-only properties decode attributes such as creation and
 * open times, duration, type, status and sender. Each Can property reports whether a Function
 * attribute for an action is present, and the matching Async method invokes that function by
 * attribute name. History parses the history attribute into MessageDataObjectHistoryEntry records
 * on every read. Note is the only property with a setter.
 */
namespace Welnolin.LanbeNo.DataObjects.Classes
{
    using Schema.Core;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading.Tasks;

    public class MessageDataObject : DataObject
    {
        internal MessageDataObject(WPContext cx, DataObjectContext _cx)
            : base(cx, _cx, MessageDataObject.NAME) { }

        internal MessageDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
            : base(cx, _cx, MessageDataObject.NAME, id, attributes) { }

        internal MessageDataObject(WPContext cx, DataObjectContext _cx, string @class)
            : base(cx, _cx, @class) { }

        internal MessageDataObject(WPContext cx, DataObjectContext _cx, string @class, string id, IReadOnlyList<DataAttribute> attributes)
            : base(cx, _cx, @class, id, attributes) { }

        /// <summary>
        /// Pairs of attribute name and property name, given to the base class through the
        /// AttributeToPropertyMap override.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ms_AttributeToPropertyMap = new Dictionary<string, string>()
        {
            { "fnArchive", "CanArchive"},
            { "fnForward", "CanForward"},
            { "fnMarkAsNew", "CanMarkAsNew"},
            { "fnMarkAsOld", "CanMarkAsOld"},
            { "dateCreatedUtc", "DateCreatedUtc"},
            { "dateFirstOpenUtc", "DateFirstOpenUtc"},
            { "from", "From"},
            { "durationSeconds", "MessageDuration"},
            { "messageType", "MessageType"},
            { "status", "Status"},
            { "note", "Note"},
            { "history", "History"},
            { "dateForwardedUtc", "DateForwardedUtc"},
            { "forwardedFrom", "ForwardedFrom"},
        };

        public const string NAME = "message";

        public bool CanArchive
        {
            get
            {
                return HasAttribute("fnArchive", DataAttributeType.Function);
            }
        }

        /// <summary>
        /// Checks for fnListened, the function that ListenedAsync invokes.
        /// </summary>
        [WPToken.DataObjectAttribute(NAME, 4)]
        public bool CanListened
        {
            get
            {
                return HasAttribute("fnListened", DataAttributeType.Function);
            }
        }

        public bool CanForward
        {
            get
            {
                return HasAttribute("fnForward", DataAttributeType.Function);
            }
        }

        public bool CanMarkAsNew
        {
            get
            {
                return HasAttribute("fnMarkAsNew", DataAttributeType.Function);
            }
        }

        public bool CanMarkAsOld
        {
            get
            {
                return HasAttribute("fnMarkAsOld", DataAttributeType.Function);
            }
        }

        /// <summary>
        /// When GetDateTimeUtcSafe yields null this falls back to DateTime.MinValue, unlike the
        /// nullable DateFirstOpenUtc and DateForwardedUtc.
        /// </summary>
        public DateTime DateCreatedUtc
        {
            get
            {
                return this.GetDateTimeUtcSafe("dateCreatedUtc") ?? DateTime.MinValue;
            }
        }

        public DateTime? DateFirstOpenUtc
        {
            get
            {
                return this.GetDateTimeUtcSafe("dateFirstOpenUtc");
            }
        }

        public DateTime? DateForwardedUtc
        {
            get
            {
                return this.GetDateTimeUtcSafe("dateForwardedUtc");
            }
        }

        public string From
        {
            get
            {
                return this.GetStringSafe("from");
            }
        }

        public DataObjectReference ForwardedFrom
        {
            get
            {
                return this.GetDataObjectReferenceSafe("forwardedFrom");
            }
        }

        /// <summary>
        /// Returns the shared empty list when history is missing or not valid. Otherwise each entry
        /// is split on ';' and needs at least three parts: a data object reference, a date parsed
        /// with the invariant culture and treated as UTC, and a status. Entries with fewer parts,
        /// or whose reference or date fails to parse, are skipped without error. Parts after the
        /// third are ignored, and a new list is built on every read.
        /// </summary>
        [WPToken.DataObjectAttribute(NAME, 4)]
        public IReadOnlyList<MessageDataObjectHistoryEntry> History
        {
            get
            {
                DataAttribute history;
                if (!TryGetAttribute("history", out history) ||
                    !history.IsValid)
                {
                    return Empty<MessageDataObjectHistoryEntry>.ReadOnlyList;
                }

                var r = new List<MessageDataObjectHistoryEntry>();
                for (int i = 0, c = history.Count; i < c; i++)
                {
                    var items = history.GetString(i).Split(new[] { ';' });
                    if (items.Length >= 3)
                    {
                        DataObjectReference reference;
                        DateTime createdUtc;
                        if (DataObjectReference.TryParse(this.Context, items[0], out reference) &&
                            DateTime.TryParse(items[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out createdUtc))
                        {
                            MessageStatus status;
                            // The match ignores case, so any casing of a member name is accepted;
                            // text that matches no member becomes MessageStatus.Unknown and the
                            // entry is still kept.
                            if (!Enum.TryParse(items[2], true, out status))
                            {
                                status = MessageStatus.Unknown;
                            }

                            r.Add(new MessageDataObjectHistoryEntry(reference, createdUtc, status));
                        }
                    }
                }

                return r;
            }
        }

        public Uri LocationUri
        {
            get
            {
                return this.GetUriSafe("location");
            }
        }

        /// <summary>
        /// durationSeconds is read as whole seconds with 0 as the fallback, so 95 gives 1 minute 35
        /// seconds and a missing value gives TimeSpan.Zero.
        /// </summary>
        public TimeSpan MessageDuration
        {
            get
            {
                return TimeSpan.FromSeconds(this.GetInt32Safe("durationSeconds", 0));
            }
        }

        public MessageType MessageType
        {
            get
            {
                return this.GetEnumSafe("messageType", Classes.MessageType.Unknown, Classes.MessageType.Unknown);
            }
        }

        public string Note
        {
            get
            {
                return this.GetStringSafe("note");
            }
            set
            {
                this.SetString("note", value);
            }
        }

        [WPToken.DataObjectAttribute(NAME, 2)]
        public DataObjectReference Related
        {
            get
            {
                return this.GetDataObjectReferenceSafe("related");
            }
        }

        public MessageStatus Status
        {
            get
            {
                return this.GetEnumSafe("status", MessageStatus.Unknown, MessageStatus.Unknown);
            }
        }

        [WPToken.DataObjectAttribute(NAME, 4)]
        public int TransscriptLCID
        {
            get
            {
                return this.GetInt32Safe("transcriptLCID", 0);
            }
        }

        [WPToken.DataObjectAttribute(NAME, 4)]
        public string TransscriptText
        {
            get
            {
                return GetStringSafe("transcriptText");
            }
        }

        protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap
        {
            get
            {
                return ms_AttributeToPropertyMap;
            }
        }

        /// <summary>
        /// Each action method passes its function attribute's name to InvokeAttributeAsyncVoid. The
        /// matching Can property tells whether this object offers that function.
        /// </summary>
        public Task<WPResult> ArchiveAsync()
        {
            return this.InvokeAttributeAsyncVoid("fnArchive");
        }

        /// <summary>
        /// The target reference is passed as the argument of the fnForward function.
        /// </summary>
        public Task<WPResult> ForwardAsync(DataObjectReference reference)
        {
            return this.InvokeAttributeAsyncVoid("fnForward", reference);
        }

        [WPToken.DataObjectAttribute(NAME, 4)]
        public Task<WPResult> ListenedAsync()
        {
            return this.InvokeAttributeAsyncVoid("fnListened");
        }

        public Task<WPResult> MarkAsNewAsync()
        {
            return this.InvokeAttributeAsyncVoid("fnMarkAsNew");
        }

        public Task<WPResult> MarkAsOldAsync()
        {
            return this.InvokeAttributeAsyncVoid("fnMarkAsOld");
        }

        /// <summary>
        /// Overrides the base deletion hook with no action.
        /// </summary>
        internal override void OnDeleted()
        {
        }
    }
}
