/*
 * Wraps a CallProfileDataObject that must not be null, exposing its id, common name, call URI and
 * address as read-only properties. Equality and hashing both depend on ObjectId, so two wrappers
 * of profiles with the same id act as one key in sets and dictionaries.
 */
using System;
using Welnolin.LanbeNo.DataObjects;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo.DataObjects.Classes;

// ReSharper disable LocalizableElement

namespace LanbeNo.Ui.Services
{
    public class CallProfile : ICallProfile
    {
        public CallProfile(CallProfileDataObject dataObject)
        {
            DataObject = dataObject ?? throw new ArgumentNullException(nameof(dataObject));
        }

        internal CallProfileDataObject DataObject { get; }
        
        public string ObjectId => DataObject.ObjectId;

        public string DisplayName => DataObject.CommonName;

        public Uri CallUri => DataObject.CallUri;

        public string Address => DataObject.Address;

        public override string ToString()
        {
            return $"{DisplayName}:{Address}:{CallUri}";
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Ids are compared only when both are non-blank, ignoring case, so "AB1" equals "ab1".
            // If either id is blank, the check falls back to reference equality from object.
            if (obj is CallProfile other && !string.IsNullOrWhiteSpace(ObjectId) && !string.IsNullOrWhiteSpace(other.ObjectId))
            {
                return string.Equals(ObjectId, other.ObjectId, StringComparison.InvariantCultureIgnoreCase);
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // A blank id uses the object's own hash, which matches the reference fallback in
            // Equals. Other ids hash ignoring case, so ids that differ only in case get equal
            // hashes.
            if (string.IsNullOrWhiteSpace(ObjectId))
                return base.GetHashCode();

            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(ObjectId);
        }
    }
}
