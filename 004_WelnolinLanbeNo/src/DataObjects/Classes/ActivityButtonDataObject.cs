/*
 * Exposes an activity button data object as typed properties over its named attributes. The
 * timePart attribute carries the button's time setting in several shapes: its DataAttributeType
 * decides whether AddMinutes, TimeOfDay, ToNextWorkDay or UntilFurtherNotice applies, and TimeType
 * reports which one. The deviceForwarding attribute is read either as an enum through
 * DeviceForwardingClass or as a Uri through DeviceForwardingUri. OnAttributeChanged raises
 * notifications for every property that depends on a changed attribute, and ActivateAsync invokes
 * the fnActivate function when the object carries it.
 */
namespace Welnolin.LanbeNo.DataObjects.Classes
{
    using Globalization;
    using Presence;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public sealed class ActivityButtonDataObject : DataObject
    {
        internal ActivityButtonDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
            : base(cx, _cx, ActivityButtonDataObject.NAME, id, attributes)
        {
        }

        internal ActivityButtonDataObject(WPContext cx, DataObjectContext _cx)
            : base(cx, _cx, ActivityButtonDataObject.NAME)
        {
        }

        /// <summary>
        /// Pairs of attribute name and property name, given to the base class through the
        /// AttributeToPropertyMap override. timePart is not listed, because OnAttributeChanged
        /// raises its dependent properties directly.
        /// </summary>
        internal static readonly new Dictionary<string, string> _AttributeToPropertyMap = new Dictionary<string, string>()
        {
            { "activityTemplate", "ActivityTemplate" },
            { "explanation", "Explanation" },
            { "fnActivate", "CanActivate" },
            { "status", "Status" },
            { "redirectNumber", "RedirectNumber" },
            { "subject", "Subject" },
            { "deviceForwarding", "DeviceForwardingClass" },
            { "callProfile", "CallProfile" }
        };

        public const string NAME = "activity-button";

        /// <summary>
        /// Marker texts stored in timePart as a String attribute, one for the next-work-day mode
        /// and one for the until-further-notice mode.
        /// </summary>
        private const string ToNextWorkDayString = "NWD";
        private const string UntilFurtherNoticeString = "UFN";

        /// <summary>
        /// Reads timePart as minutes. A TimeSpan attribute is parsed and cut to whole minutes, so
        /// "01:30:30" gives 90, and an Int32 attribute is parsed as is, so "15" gives 15. Any other
        /// type, a failed parse or a missing attribute gives 0.
        /// </summary>
        public int AddMinutes
        {
            get
            {
                DataAttribute timePart;
                if (this.TryGetAttribute("timePart", out timePart))
                {
                    if (timePart.Type == DataAttributeType.TimeSpan)
                    {
                        TimeSpan ts;
                        if (TimeSpan.TryParse(timePart.GetString(0), out ts))
                        {
                            return (int)ts.TotalMinutes;
                        }
                    }
                    else
                    {
                        int v;
                        if (timePart.Type == DataAttributeType.Int32 &&
                            int.TryParse(timePart.GetString(0), out v))
                        {
                            return v;
                        }
                    }
                }

                return 0;
            }
            // Writing stores an Int32 timePart, which makes TimeType report AddMinutes.
            set
            {
                this.SetInt32("timePart", value);
            }
        }

        public DataObjectReference ActivityTemplate
        {
            get
            {
                return this.GetDataObjectReferenceSafe("activityTemplate");
            }
            set
            {
                this.SetDataObjectReference("activityTemplate", value);
            }
        }

        protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap
        {
            get
            {
                return _AttributeToPropertyMap;
            }
        }

        [WPToken.DataObjectAttribute(NAME, 4)]
        public DataObjectReference CallProfile
        {
            get
            {
                return this.GetDataObjectReferenceSafe("callProfile");
            }
            set
            {
                this.SetDataObjectReference("callProfile", value, true);
            }
        }

        /// <summary>
        /// True only when fnActivate exists as a Function attribute; ActivateAsync checks this
        /// before invoking.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                return HasAttribute("fnActivate", DataAttributeType.Function);
            }
        }

        [WPToken.DataObjectAttribute(NAME, 3)]
        public DeviceClassForwardingKind DeviceForwardingClass
        {
            get
            {
                return this.GetEnumSafe("deviceForwarding", DeviceClassForwardingKind.All, DeviceClassForwardingKind.URI);
            }
            set
            {
                SetAttributeString("deviceForwarding", value.ToString(), DataAttributeType.String);
            }
        }

        /// <summary>
        /// Shares the deviceForwarding attribute with DeviceForwardingClass. Setting null removes
        /// the attribute instead of storing an empty value.
        /// </summary>
        [WPToken.DataObjectAttribute(NAME, 3)]
        public Uri DeviceForwardingUri
        {
            get
            {
                return this.GetUriSafe("deviceForwarding");
            }
            set
            {
                if (value == null)
                {
                    RemoveAttribute("deviceForwarding");
                    return;
                }

                SetAttributeString("deviceForwarding", value.ToString(), DataAttributeType.String);
            }
        }

        public string Explanation
        {
            get
            {
                return GetStringSafe("explanation");
            }
        }

        public bool HaveExplanation
        {
            get
            {
                return !string.IsNullOrEmpty(this.Explanation);
            }
        }

        public PresenceStatus Status
        {
            get
            {
                return this.GetEnumSafe("status", PresenceStatus.Busy, PresenceStatus.Offline);
            }
            set
            {
                this.SetEnum("status", value);
            }
        }

        /// <summary>
        /// Setting null removes redirectNumber instead of writing a null Uri.
        /// </summary>
        public Uri RedirectNumber
        {
            get
            {
                return this.GetUriSafe("redirectNumber");
            }
            set
            {
                if (value == null)
                {
                    RemoveAttribute("redirectNumber");
                    return;
                }

                this.SetUri("redirectNumber", value);
            }
        }

        public string Subject
        {
            get
            {
                return GetStringSafe("subject");
            }
            set
            {
                this.SetString("subject", value);
            }
        }

        /// <summary>
        /// Also backed by timePart; TimeType reports AbsoluteTime when timePart is a Time
        /// attribute.
        /// </summary>
        public TimeSpan TimeOfDay
        {
            get
            {
                return this.GetTimeSafe("timePart");
            }
            set
            {
                this.SetTime("timePart", value);
            }
        }

        public override IReadOnlyList<DataAttribute> Template
        {
            get
            {
                return ms_Template;
            }
        }

        /// <summary>
        /// Classifies timePart by its stored type. A String equal to "NWD" or "UFN" gives
        /// NextWorkDay or UntilFurtherNotice, and any other string gives Unspecific. Time gives
        /// AbsoluteTime, Int32 or TimeSpan gives AddMinutes, and a missing attribute gives
        /// Unspecific.
        /// </summary>
        public ActivityButtonTimeType TimeType
        {
            get
            {
                DataAttribute timePart;
                if (TryGetAttribute("timePart", out timePart))
                {
                    if (timePart.Type == DataAttributeType.String)
                    {
                        var ab = timePart.GetString(0);
                        if (ab == ToNextWorkDayString)
                        {
                            return ActivityButtonTimeType.NextWorkDay;
                        }
                        else if (ab == UntilFurtherNoticeString)
                        {
                            return ActivityButtonTimeType.UntilFurtherNotice;
                        }
                    }
                    else if (timePart.Type == DataAttributeType.Time)
                    {
                        return ActivityButtonTimeType.AbsoluteTime;
                    }
                    else if (timePart.Type == DataAttributeType.Int32 ||
                        timePart.Type == DataAttributeType.TimeSpan)
                    {
                        return ActivityButtonTimeType.AddMinutes;
                    }
                }

                return ActivityButtonTimeType.Unspecific;
            }
        }

        /// <summary>
        /// True only when timePart holds the "NWD" marker text.
        /// </summary>
        public bool ToNextWorkDay
        {
            get
            {
                return GetStringSafe("timePart") == ToNextWorkDayString;
            }
            set
            {
                this.SetString("timePart", ToNextWorkDayString);
            }
        }

        public bool UntilFurtherNotice
        {
            get
            {
                return GetStringSafe("timePart") == UntilFurtherNoticeString;
            }
            set
            {
                this.SetString("timePart", UntilFurtherNoticeString);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException before any call when the object has no fnActivate
        /// function. Otherwise the returned task yields the inner Result of the attribute
        /// invocation.
        /// </summary>
        public Task<WPResult> ActivateAsync()
        {
            if (!CanActivate)
            {
                throw new InvalidOperationException("there is not function to activate this button");
            }

            return InvokeAttributeAsync("fnActivate")
                .ContinueWith(t => t.Result.Result);
        }

        /// <summary>
        /// A timePart change raises notifications for all five properties that read it and skips
        /// the base handler, while any other name goes to the base handler. A deviceForwarding
        /// change also raises DeviceForwardingUri.
        /// </summary>
        protected override void OnAttributeChanged(string name)
        {
            if ("timePart" == name)
            {
                this.InvokePropertyChanged(
                    "AddMinutes",
                    "TimeOfDay",
                    "TimeType",
                    "ToNextWorkDay",
                    "UntilFurtherNotice"
                );
            }
            else
            {
                base.OnAttributeChanged(name);
            }

            if ("deviceForwarding" == name)
            {
                this.InvokePropertyChanged("DeviceForwardingUri");
            }
        }

        /// <summary>
        /// Default attributes for this class. timePart starts as Int32 "5", which AddMinutes reads
        /// as 5 and TimeType reports as AddMinutes. status starts as the Busy name, and
        /// deviceForwarding is declared with no value.
        /// </summary>
        private static readonly List<DataAttribute> ms_Template = new List<DataAttribute>()
        {
            new DataAttribute("activityTemplate", "activityTemplate|0", DataAttributeType.DataObjectReference),
            new DataAttribute("status", PresenceStatus.Busy.ToString(), DataAttributeType.String),
            new DataAttribute("timePart", "5", DataAttributeType.Int32),
            new DataAttribute("deviceForwarding", DataAttributeType.String),
        };
    }
}
