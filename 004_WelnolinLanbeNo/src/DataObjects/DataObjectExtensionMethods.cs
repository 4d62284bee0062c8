/*
 * Provides typed getters and setters over a data object's string-valued attributes, plus class
 * tests on references. Each Get…Safe reader goes through GetStringSafe or TryGetAttribute and
 * never parses a missing or empty value. Bad input gives a default, null or zero instead of an
 * exception. Each setter formats its value as a string and stores it with a DataAttributeType via
 * SetAttributeString, and the matching getter parses that format back. Passing null to SetString,
 * or to SetDataObjectReference with allowNull, removes the attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Welnolin.LanbeNo.DataObjects
{
    public static class DataObjectExtensionMethods
    {
        /// <summary>
        /// An attribute whose string value is empty counts as not existing.
        /// </summary>
        public static bool Exists(this DataObject @this, string name)
        {
            return !string.IsNullOrEmpty(@this.GetStringSafe(name));
        }

        public static bool GetBooleanSafe(this DataObject @this, string name, bool defaultValue = default)
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            // Matching ignores case. For example, "Yes" and "ON" give true, while "maybe" gives
            // defaultValue.
            switch (value.ToLower())
            {
                default:
                    return defaultValue;
                case "0":
                case "false":
                case "no":
                case "off":
                    return false;
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
            }
        }

        /// <summary>
        /// The attribute must exist and have the DataObjectReference type. Only its first value
        /// (index 0) is parsed, using the object's Context and DataObjectContext. Any failure gives
        /// null.
        /// </summary>
        public static DataObjectReference GetDataObjectReferenceSafe(this DataObject @this, string name)
        {
            if (!@this.TryGetAttribute(name, out var attribute)
                || attribute.Type != DataAttributeType.DataObjectReference)
                return null;

            if (!DataObjectReference.TryParse(@this.Context, attribute.GetString(0), out var dor, @this.DataObjectContext))
                return null;

            return dor;
        }

        public static DateTime? GetDateTimeUtcSafe(this DataObject @this, string name)
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return null;

            // A string without an offset is taken as UTC. A string with an offset is converted, so
            // "…T10:00+02:00" becomes 08:00 UTC.
            if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateTimeUtc))
                return null;

            return DateTime.SpecifyKind(dateTimeUtc, DateTimeKind.Utc);
        }

        /// <summary>
        /// A missing or empty value gives defaultValue, while text that does not parse gives
        /// invalidValue, so callers can tell the two apart. Names are matched ignoring case.
        /// </summary>
        public static T GetEnumSafe<T>(this DataObject @this, string name, T defaultValue = default(T), T invalidValue = default(T)) where T : struct
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            if (!Enum.TryParse(value, true, out T result))
                return invalidValue;

            return result;
        }

        /// <summary>
        /// Entries that do not parse as int are skipped, so the result can be shorter than the
        /// attribute. For example, ["1","x","3"] gives [1,3]. A missing attribute gives the shared
        /// empty list.
        /// </summary>
        public static IReadOnlyList<int> GetInt32Array(this DataObject @this, string name)
        {
            if (@this.TryGetAttribute(name, out var attribute))
            {
                var result = new List<int>(attribute.Count);

                for (int i = 0, n = attribute.Count; i < n; i++)
                {
                    if (int.TryParse(attribute.GetString(i), out var value))
                        result.Add(value);
                }

                return result;
            }

            return Empty<int>.ReadOnlyList;
        }

        public static int GetInt32Safe(this DataObject @this, string name, int defaultValue = 0)
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            if (!int.TryParse(value, out var result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// Reads the same format as GetTimeSpanSafe but returns the caller's default instead of
        /// TimeSpan.Zero.
        /// </summary>
        public static TimeSpan GetTimeSafe(this DataObject @this, string name, TimeSpan defaultValue = default(TimeSpan))
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            if (!TimeSpan.TryParse(value, out var result))
                return defaultValue;

            return result;
        }

        public static TimeSpan GetTimeSpanSafe(this DataObject @this, string name)
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return TimeSpan.Zero;

            if (!TimeSpan.TryParse(value, out TimeSpan result))
                return TimeSpan.Zero;

            return result;
        }

        /// <summary>
        /// Only absolute URIs are accepted, so "/path" or "example" gives null.
        /// </summary>
        public static Uri GetUriSafe(this DataObject @this, string name)
        {
            var value = @this.GetStringSafe(name);
            if (string.IsNullOrEmpty(value))
                return null;

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri result))
                return null;

            return result;
        }

        /// <summary>
        /// Gets an attribute by specified <paramref name="name"/> and attempts to invoke it
        /// asynchronously with the <paramref name="args"/> provided. Return type from the
        /// attribute is ignored and result is provided as a <see cref="WPResult"/>.
        /// </summary>
        /// <param name="name">The name of the attribute</param>
        /// <param name="args">The arguments to invoke the function</param>
        public static System.Threading.Tasks.Task<WPResult> InvokeAttributeAsyncVoid(this DataObject @this, string name, params object[] args)
        {
            // Each of the two checks ends in an already completed task that carries an error
            // result, not a faulted task.
            if (!@this.TryGetAttribute(name, out var attribute))
                return System.Threading.Tasks.Task.FromResult(new WPResult(ErrorCode.InvocationTargetNotAvailable, "Function not available"));

            if (attribute.Type != DataAttributeType.Function)
                return System.Threading.Tasks.Task.FromResult(new WPResult(ErrorCode.AttributeNotFunction, "Not a function"));

            // If the invocation task faults, reading t.Result rethrows and the returned task
            // faults as well.
            return @this.InvokeAttributeAsync(name, args)
                .ContinueWith(t => t.Result.Result);
        }

        public static void SetBoolean(this DataObject @this, string name, bool value)
        {
            // Boolean.ToString writes "True" or "False", and GetBooleanSafe reads these back after
            // lowercasing.
            @this.SetAttributeString(name, value.ToString(), DataAttributeType.Boolean);
        }

        public static void SetDataObjectReference(this DataObject @this, string name, DataObjectReference reference, bool allowNull = false)
        {
            // Null passes through only when allowNull is set, and then the attribute is removed
            // instead of stored.
            if (!allowNull)
                Constraints.NotNull(reference, nameof(reference));

            if (reference == null)
            {
                @this.RemoveAttribute(name);
                return;
            }
            @this.SetAttributeString(name, reference.ToString(), DataAttributeType.DataObjectReference);
        }

        public static void SetDateTimeUtc(this DataObject @this, string name, DateTime value)
        {
            // ToUniversalTime treats a value of Unspecified kind as local time. The "o" round-trip
            // format keeps full precision for GetDateTimeUtcSafe.
            value = value.ToUniversalTime();
            @this.SetAttributeString(name, value.ToString("o"), DataAttributeType.DateTimeUtc);
        }

        public static void SetEnum<T>(this DataObject @this, string name, T value) where T : struct
        {
            // Stores the enum member's name with the String type. GetEnumSafe parses that name
            // back.
            @this.SetAttributeString(name, value.ToString(), DataAttributeType.String);
        }

        public static void SetInt32(this DataObject @this, string name, int value)
        {
            @this.SetAttributeString(name, value.ToString(), DataAttributeType.Int32);
        }

        public static void SetString(this DataObject @this, string name, string value)
        {
            if (value == null)
            {
                @this.RemoveAttribute(name);
                return;
            }
            @this.SetAttributeString(name, value, DataAttributeType.String);
        }

        public static void SetTime(this DataObject @this, string name, TimeSpan value)
        {
            // TimeSpan.ToString gives the constant format, such as "01:30:00", which GetTimeSafe
            // parses back.
            @this.SetAttributeString(name, value.ToString(), DataAttributeType.Time);
        }

        public static void SetTimeSpan(this DataObject @this, string name, TimeSpan value)
        {
            @this.SetAttributeString(name, value.ToString(), DataAttributeType.TimeSpan);
        }

        public static void SetUri(this DataObject @this, string name, Uri uri)
        {
            Constraints.NotNull(uri, nameof(uri));

            @this.SetAttributeString(name, uri.ToString(), DataAttributeType.Uri);
        }

        /// <summary>
        /// A message data object that is not a call recording. A bare reference only tells the
        /// class, so any message reference counts.
        /// </summary>
        public static bool IsMessageDataObject(this DataObjectReference @this)
            => @this?.ObjectClass == Classes.MessageDataObject.NAME && GetMessageType(@this) != Classes.MessageType.CallRecording;

        /// <summary>
        /// A recording data object (class recording).
        /// </summary>
        public static bool IsRecordingDataObject(this DataObjectReference @this)
            => @this?.ObjectClass == Classes.RecordingDataObject.NAME;

        /// <summary>
        /// Returns null for references that are not DataObject instances. A DataObject without a
        /// parsable messageType yields Unknown.
        /// </summary>
        private static Classes.MessageType? GetMessageType(DataObjectReference reference)
            => (reference as DataObject)?.GetEnumSafe("messageType", Classes.MessageType.Unknown);
    }
}
