/*
 * Extends the contact data object with user state read from attributes: gateway membership,
 * language, monitorability, and the gateway device classes, features and services a user has. The
 * device class, feature and service checks scan list-valued attributes entry by entry. Feature
 * entries are encoded as a name, a colon and a trailing 1 or 0. OnAttributeChanged raises
 * notifications for the three attributes it maps itself and passes every other name to the base
 * class.
 */
namespace Welnolin.LanbeNo.DataObjects.Classes
{
    using Globalization;
    using System;
    using System.Collections.Generic;
    using Presence;

    public class UserDataObject : ContactDataObject
    {
        protected UserDataObject(WPContext cx, DataObjectContext _cx, string @class)
            : base(cx, _cx, @class)
        { }

        protected UserDataObject(WPContext cx, DataObjectContext _cx, string @class, string id, IReadOnlyList<DataAttribute> attributes)
            : base(cx, _cx, @class, id, attributes)
        { }

        internal UserDataObject(WPContext cx, DataObjectContext _cx)
            : base(cx, _cx, UserDataObject.NAME) { }

        internal UserDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
            : base(cx, _cx, UserDataObject.NAME, id, attributes)
        {
        }

        public const string NAME = "user";

        public bool IsGWUser
        {
            get
            {
                return this.GetBooleanSafe("isGwUser", false);
            }
            // Stored as the text "1" or "0" with type String; the getter passes false as its
            // fallback.
            internal set
            {
                SetAttributeString("isGwUser", value ? "1" : "0", DataAttributeType.String);
            }
        }

        /// <summary>
        /// Empty, missing or unparseable lang text reads as LanguageTag.Invariant. Setting a tag
        /// that is not valid writes a null string instead of the tag's text.
        /// </summary>
        public LanguageTag Language
        {
            get
            {
                var s = GetStringSafe("lang");
                if (string.IsNullOrEmpty(s))
                {
                    return LanguageTag.Invariant;
                }

                LanguageTag tag;
                if (!LanguageTag.TryParse(s, out tag))
                {
                    return LanguageTag.Invariant;
                }

                return tag;
            }
            set
            {
                if (value.IsValid)
                {
                    SetAttributeString("lang", value.ToString(), DataAttributeType.String);
                }
                else
                {
                    SetAttributeString("lang", (string)null, DataAttributeType.String);
                }
            }
        }

        /// <summary>
        /// Passes true as the fallback, so a user counts as monitorable unless the attribute says
        /// otherwise.
        /// </summary>
        public bool IsMonitorable
        {
            get
            {
                return this.GetBooleanSafe("monitorable", true);
            }
        }

        /// <summary>
        /// Maps each of the four known GatewayDeviceClass values to its stored text, for example
        /// Mobile to "mobile". Any other value returns false without reading attributes.
        /// </summary>
        public bool HasDeviceClass(GatewayDeviceClass deviceClass)
        {
            switch (deviceClass)
            {
                case GatewayDeviceClass.MDR:
                    return HasDeviceClass("mdr-device");
                case GatewayDeviceClass.MEX:
                    return HasDeviceClass("mex");
                case GatewayDeviceClass.Mobile:
                    return HasDeviceClass("mobile");
                case GatewayDeviceClass.Softphone:
                    return HasDeviceClass("softphone");
                default:
                    return false;
            }
        }

        /// <summary>
        /// Scans gwDeviceClasses with an ordinal, case-insensitive match that skips empty entries,
        /// so "Mobile" matches a stored "mobile". A missing attribute returns false.
        /// </summary>
        public bool HasDeviceClass(string deviceClass)
        {
            DataAttribute classes;
            if (TryGetAttribute("gwDeviceClasses", out classes))
            {
                for (int index = 0, count = classes.Count; index < count; index++)
                {
                    var cl = classes[index];
                    if (!string.IsNullOrEmpty(cl) &&
                        cl.Equals(deviceClass, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the feature is listed and its flag is 1.
        /// </summary>
        public bool HasFeature(FeatureName featureName)
        {
            bool enabled;
            return this.HasFeature(featureName, out enabled) && enabled;
        }

        /// <summary>
        /// Returns true when an entry sets the feature explicitly, and reports the flag in enabled.
        /// An entry counts only if it has at least three characters, a colon second from the end, a
        /// 0 or 1 last, and an exactly matching name before the colon. So "notify-group-call:1"
        /// gives true with enabled true for NotifyGroupCall, and "ic-fwd-deviceclass:0" gives true
        /// with enabled false for DeviceClassForwarding. The first entry that counts wins; if none
        /// counts, the result is false with enabled false.
        /// </summary>
        public bool HasFeature(FeatureName featureName, out bool enabled)
        {
            DataAttribute features;
            if (TryGetAttribute("features", out features))
            {
                for (int index = 0, count = features.Count; index < count; index++)
                {
                    var v = features[index];
                    if (!string.IsNullOrEmpty(v))
                    {
                        int l = v.Length;
                        const char colon = ':', one = '1', zero = '0';
                        const string groupCall = "notify-group-call",
                            deviceCall = "ic-fwd-deviceclass";
                        // The flag is one character, so the name is everything before the last two
                        // characters; an entry like "notify-group-call:x" passes this test but is
                        // skipped below.
                        if (l >= 3 && v[l - 2] == colon)
                        {
                            switch (v.Substring(0, l - 2))
                            {
                                case groupCall:
                                    if (featureName == FeatureName.NotifyGroupCall)
                                    {
                                        if (v[l - 1] == one)
                                        {
                                            enabled = true;
                                            return true;
                                        }
                                        else if (v[l - 1] == zero)
                                        {
                                            enabled = false;
                                            return true;
                                        }
                                    }
                                    break;
                                case deviceCall:
                                    if (featureName == FeatureName.DeviceClassForwarding)
                                    {
                                        if (v[l - 1] == one)
                                        {
                                            enabled = true;
                                            return true;
                                        }
                                        else if (v[l - 1] == zero)
                                        {
                                            enabled = false;
                                            return true;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }

            enabled = false;
            return false;
        }

        /// <summary>
        /// Compares each services entry with the enum member's name, ignoring case. A missing or
        /// null attribute returns false.
        /// </summary>
        public bool HasService(ServiceName serviceName)
        {
            DataAttribute services;
            if (TryGetAttribute("services", out services) && !services.IsNull)
            {
                var name = serviceName.ToString();
                for (int index = 0, count = services.Count; index < count; index++)
                {
                    if (services.GetString(index).Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each of the three names handled here raises one property and returns early, so the base
        /// handler never sees them.
        /// </summary>
        protected override void OnAttributeChanged(string name)
        {
            if ("lang" == name)
            {
                this.InvokePropertyChanged("Language");
                return;
            }
            else if ("monitorable" == name)
            {
                this.InvokePropertyChanged("IsMonitorable");
                return;
            }
            else if ("isGwUser" == name)
            {
                this.InvokePropertyChanged("IsGWUser");
                return;
            }

            base.OnAttributeChanged(name);
        }
    }
}
