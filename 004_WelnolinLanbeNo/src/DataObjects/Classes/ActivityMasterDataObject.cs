/*
 * Typed view of an "activity-master" data object. Most properties read or write one named
 * attribute through the base class's helpers, converting between .NET types such as TimeSpan, Uri,
 * DayOfWeek and int lists and the strings the attributes store. The static attribute-to-property
 * map and the attribute template reach the base class through overrides. OnAttributeChanged adds
 * change notices for the derived properties that read the same attribute as a mapped one. Dates
 * and start time sit beside the week interval, weekday codes, days in month and duration.
 */
using System;
using System.Collections.Generic;
using Welnolin.Globalization;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
    public sealed class ActivityMasterDataObject : DataObject
    {
        public const string NAME = "activity-master";

        /// <summary>
        /// Derived view of ActivityDurationMinutes. A stored 90 reads as 1 h 30 min, while 0 or any
        /// non-positive value reads as TimeSpan.Zero.
        /// </summary>
        public TimeSpan ActivityDuration
        {
            get
            {
                int durationInMinutes = ActivityDurationMinutes;
                return durationInMinutes > 0 ? TimeSpan.FromMinutes(durationInMinutes) : TimeSpan.Zero;
            }
            // The cast truncates fractional minutes and Math.Abs drops the sign, so 1:30:45 stores
            // 90 and a span of minus 30 minutes stores 30.
            set => ActivityDurationMinutes = (int)Math.Abs(value.TotalMinutes);
        }

        public int ActivityDurationMinutes
        {
            get => this.GetInt32Safe(DataAttributes.ActivityMaster.DurationMinutes);
            // Negative values are clamped to 0 before storing, so -5 is written as 0.
            set => this.SetInt32(DataAttributes.ActivityMaster.DurationMinutes, value > 0 ? value : 0);
        }

        public DataObjectReference ActivityTemplate
        {
            get => this.GetDataObjectReferenceSafe(DataAttributes.ActivityMaster.ActivityTemplate);
            set => this.SetDataObjectReference(DataAttributes.ActivityMaster.ActivityTemplate, value);
        }

        protected override IReadOnlyDictionary<string, string> AttributeToPropertyMap => _AttributeToPropertyMap;

        [WPToken.DataObject("activity-master", 2)]
        public DataObjectReference CallProfile
        {
            get => this.GetDataObjectReferenceSafe(DataAttributes.ActivityMaster.CallProfile);
            set => this.SetDataObjectReference(DataAttributes.ActivityMaster.CallProfile, value, true);
        }

        public IReadOnlyList<int> DaysInMonth
        {
            get => this.GetInt32Array(DataAttributes.ActivityMaster.DaysInMonth);
            set
            {
                int n;
                // A null or empty list removes the attribute rather than storing an empty array.
                // Otherwise each day is written as its decimal string tagged Int32, e.g. [1, 15]
                // becomes "1" and "15".
                if (value == null || (n = value.Count) == 0)
                    RemoveAttribute(DataAttributes.ActivityMaster.DaysInMonth);
                else
                {
                    string[] sa = new string[n];

                    for (int i = 0; i < n; ++i)
                        sa[i] = value[i].ToString();

                    SetAttributeString(DataAttributes.ActivityMaster.DaysInMonth, sa, DataAttributeType.Int32);
                }
            }
        }

        /// <summary>
        /// DeviceForwardingClass and DeviceForwardingUri read and write the same DeviceForwarding
        /// attribute, so setting one replaces what the other reads. The enum is stored through
        /// ToString and tagged Enum.
        /// </summary>
        public DeviceClassForwardingKind DeviceForwardingClass
        {
            get => this.GetEnumSafe(DataAttributes.ActivityMaster.DeviceForwarding,
                DeviceClassForwardingKind.All, DeviceClassForwardingKind.URI);
            set => SetAttributeString(DataAttributes.ActivityMaster.DeviceForwarding, value.ToString(),
                DataAttributeType.Enum);
        }

        public Uri DeviceForwardingUri
        {
            get => this.GetUriSafe(DataAttributes.ActivityMaster.DeviceForwarding);
            set
            {
                // Null removes the shared attribute, which also takes away the value
                // DeviceForwardingClass reads.
                if (value == null)
                    RemoveAttribute(DataAttributes.ActivityMaster.DeviceForwarding);
                else
                    SetAttributeString(DataAttributes.ActivityMaster.DeviceForwarding, value.ToString(),
                        DataAttributeType.Uri);
            }
        }

        /// <summary>
        /// A missing date reads as default(DateTime), whereas ToDate passes the nullable result
        /// through unchanged.
        /// </summary>
        public DateTime FromDate => this.GetDateTimeUtcSafe(DataAttributes.ActivityMaster.FromDate) ?? default;

        /// <summary>
        /// True only for a non-null, non-empty redirect number string.
        /// </summary>
        public bool HaveRedirectNumber => !String.IsNullOrEmpty(RedirectNumber);

        [TODO]
        public IReadOnlyList<GregorianMonth> Months
        {
            get => null;
            set
            {
            }
        }

        [TODO]
        public string RedirectNumber
        {
            get => GetStringSafe(DataAttributes.ActivityMaster.RedirectNumber);
            set => this.SetString(DataAttributes.ActivityMaster.RedirectNumber, value);
        }

        public DateTime? ToDate => this.GetDateTimeUtcSafe(DataAttributes.ActivityMaster.ToDate);

        public TimeSpan StartTime
        {
            get => this.GetTimeSafe(DataAttributes.ActivityMaster.StartTime);
            set => this.SetTime(DataAttributes.ActivityMaster.StartTime, value);
        }

        public PresenceStatus Status
        {
            get => this.GetEnumSafe<PresenceStatus>(
                DataAttributes.ActivityMaster.Status, PresenceStatus.Offline, PresenceStatus.Offline);
            set => this.SetEnum(DataAttributes.ActivityMaster.Status, value);
        }

        public string Subject
        {
            get => GetStringSafe(DataAttributes.ActivityMaster.Subject);
            set => this.SetString(DataAttributes.ActivityMaster.Subject, value);
        }

        public override IReadOnlyList<DataAttribute> Template => ms_Template;

        public IReadOnlyList<DayOfWeek> WeekDays
        {
            get
            {
                DataAttribute attribute;
                int n;
                // A missing attribute, zero entries or more than seven entries all yield the
                // shared empty list. Above seven, the whole list reads as empty even when every
                // entry is a valid code.
                if (!TryGetAttribute(DataAttributes.ActivityMaster.WeekDays, out attribute) || (n = attribute.Count) == 0 || n > 7)
                    return Empty<DayOfWeek>.ReadOnlyList;

                List<DayOfWeek> days = new List<DayOfWeek>(n);

                for (int i = 0; i < n; ++i)
                {
                    // Entries are lowercased and matched against three-letter codes. Null or
                    // unrecognised entries are skipped and duplicates are kept, so "Mon", "xyz",
                    // "FRI", "mon" reads as Monday, Friday, Monday.
                    switch (attribute.GetString(i)?.ToLower())
                    {
                        case "mon":
                            days.Add(DayOfWeek.Monday);
                            break;
                        case "tue":
                            days.Add(DayOfWeek.Tuesday);
                            break;
                        case "wed":
                            days.Add(DayOfWeek.Wednesday);
                            break;
                        case "thu":
                            days.Add(DayOfWeek.Thursday);
                            break;
                        case "fri":
                            days.Add(DayOfWeek.Friday);
                            break;
                        case "sat":
                            days.Add(DayOfWeek.Saturday);
                            break;
                        case "sun":
                            days.Add(DayOfWeek.Sunday);
                            break;
                    }
                }

                return days;
            }
            set
            {
                int n;
                // Null or empty removes the attribute. Otherwise each day becomes the lowercase
                // code the getter matches, keeping order and duplicates; the setter applies no
                // seven-entry limit.
                if (value == null || (n = value.Count) == 0)
                    RemoveAttribute(DataAttributes.ActivityMaster.WeekDays);
                else
                {
                    string[] sa = new string[n];

                    for (int i = 0; i < n; ++i)
                        switch (value[i])
                        {
                            case DayOfWeek.Monday:
                                sa[i] = "mon";
                                break;
                            case DayOfWeek.Tuesday:
                                sa[i] = "tue";
                                break;
                            case DayOfWeek.Wednesday:
                                sa[i] = "wed";
                                break;
                            case DayOfWeek.Thursday:
                                sa[i] = "thu";
                                break;
                            case DayOfWeek.Friday:
                                sa[i] = "fri";
                                break;
                            case DayOfWeek.Saturday:
                                sa[i] = "sat";
                                break;
                            case DayOfWeek.Sunday:
                                sa[i] = "sun";
                                break;
                            default:
                                sa[i] = "???";
                                break;
                        }

                    SetAttributeString(DataAttributes.ActivityMaster.WeekDays, sa, DataAttributeType.WeekDay);
                }
            }
        }

        public int WeekInterval
        {
            get => this.GetInt32Safe(DataAttributes.ActivityMaster.WeekInterval, 1);
            // Stored as its decimal string tagged Int32, without the clamping
            // ActivityDurationMinutes applies, so 0 or negative values are written as given.
            set => SetAttributeString(DataAttributes.ActivityMaster.WeekInterval, value.ToString(),
                DataAttributeType.Int32);
        }

        /// <summary>
        /// Passes only the class name NAME to the base, with no id or attribute list.
        /// </summary>
        internal ActivityMasterDataObject(WPContext cx, DataObjectContext _cx) : base(cx, _cx, NAME)
        {
        }

        /// <summary>
        /// Wraps an existing object's id and attribute list under class NAME.
        /// </summary>
        internal ActivityMasterDataObject(WPContext cx, DataObjectContext _cx, string id,
            IReadOnlyList<DataAttribute> attributes) : base(cx, _cx, NAME, id, attributes)
        {
        }

        /// <summary>
        /// The map names DeviceForwardingClass and ActivityDurationMinutes for these two
        /// attributes. The sibling properties DeviceForwardingUri and ActivityDuration, which read
        /// the same attributes, get their change notices here after the base handling.
        /// </summary>
        protected override void OnAttributeChanged(string name)
        {
            base.OnAttributeChanged(name);

            if (name == DataAttributes.ActivityMaster.DeviceForwarding)
                InvokePropertyChanged(nameof(DeviceForwardingUri));
            else if (name == DataAttributes.ActivityMaster.DurationMinutes)
                InvokePropertyChanged(nameof(ActivityDuration));
        }

        /// <summary>
        /// Attribute-name to property-name lookup, returned by AttributeToPropertyMap.
        /// ActivityTemplate, FromDate and ToDate have no entry, and DeviceForwarding maps only to
        /// DeviceForwardingClass.
        /// </summary>
        internal static readonly Dictionary<string, string> _AttributeToPropertyMap =
            new Dictionary<string, string>
            {
                { DataAttributes.ActivityMaster.DeviceForwarding, nameof(DeviceForwardingClass) },
                { DataAttributes.ActivityMaster.DurationMinutes, nameof(ActivityDurationMinutes) },
                { DataAttributes.ActivityMaster.DaysInMonth, nameof(DaysInMonth) },
                { DataAttributes.ActivityMaster.Months, nameof(Months) },
                { DataAttributes.ActivityMaster.RedirectNumber, nameof(RedirectNumber) },
                { DataAttributes.ActivityMaster.StartTime, nameof(StartTime) },
                { DataAttributes.ActivityMaster.Status, nameof(Status) },
                { DataAttributes.ActivityMaster.Subject, nameof(Subject) },
                { DataAttributes.ActivityMaster.WeekDays, nameof(WeekDays) },
                { DataAttributes.ActivityMaster.WeekInterval, nameof(WeekInterval) },
                { DataAttributes.ActivityMaster.CallProfile, nameof(CallProfile) }
            };

        /// <summary>
        /// Template of ten attributes with their types, returned by Template. DaysInMonth, Status,
        /// WeekDays and CallProfile are not listed.
        /// </summary>
        private static readonly List<DataAttribute> ms_Template = new List<DataAttribute>
        {
            new DataAttribute(DataAttributes.ActivityMaster.ActivityTemplate, DataAttributeType.DataObjectReference),
            new DataAttribute(DataAttributes.ActivityMaster.FromDate, DataAttributeType.Date),
            new DataAttribute(DataAttributes.ActivityMaster.ToDate, DataAttributeType.Date),
            new DataAttribute(DataAttributes.ActivityMaster.DeviceForwarding, DataAttributeType.String),
            new DataAttribute(DataAttributes.ActivityMaster.DurationMinutes, DataAttributeType.Int32),
            new DataAttribute(DataAttributes.ActivityMaster.RedirectNumber, DataAttributeType.PhoneNumber),
            new DataAttribute(DataAttributes.ActivityMaster.StartTime, DataAttributeType.Time),
            new DataAttribute(DataAttributes.ActivityMaster.Subject, DataAttributeType.String),
            new DataAttribute(DataAttributes.ActivityMaster.WeekInterval, DataAttributeType.Int32),
            new DataAttribute(DataAttributes.ActivityMaster.Months, DataAttributeType.Int32)
        };
    }
}
