/*
 * Wraps a BuddyDataObject and its IUser as a content item, and starts monitoring the user when the
 * user has a non-blank extension. Equality between buddies, through the IEqualityComparer methods,
 * is decided by ObjectId. Dispose drops the data object reference before handing off to the base
 * class.
 */
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects.Classes;
using System;
using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{

    public sealed class Buddy : ContentItemBase, IBuddy, IEqualityComparer<IBuddy>
    {
        private bool _disposed;
        private BuddyDataObject _buddyObject;

       private IUser _user;

        public Buddy(BuddyDataObject buddy, IUser user) : base(Platform.Current.GetLogWriter("User")["Buddy"])
        {
            _buddyObject = buddy ?? throw new ArgumentNullException(nameof(buddy));
            _user = user ?? throw new ArgumentNullException(nameof(user));
            ObjectId = buddy.ObjectId;

            // Monitoring starts only for users with a non-blank extension. The prefix is set
            // before StartMonitoring, so it is already in place when monitoring begins.
            if (!string.IsNullOrWhiteSpace(user.Extension))
            {
                _user.SetMonitorPrefix("Buddy");
                _user.StartMonitoring();
            }

            if (p_log.IsVerboseEnabled)
            {
                p_log.Verbose($"Buddy '{buddy.CommonName}' created from BuddyDataObject.");
            }
        }

        public override ContentItemType ContentType => ContentItemType.Buddy;

        internal BuddyDataObject BuddyDataObject => _buddyObject;

        public IUser User => _user;

        public override void OnDoubleClick()
        { }
    
        /// <summary>
        /// The same reference, including two nulls, is equal. Otherwise both must be non-null, with
        /// a non-empty ObjectId that matches under invariant-culture comparison. So ids "a1" and
        /// "a1" match, while two distinct buddies with empty ids do not.
        /// </summary>
        public bool Equals(IBuddy x, IBuddy y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x != null && y != null)
            {
                var xid = x.ObjectId;

                if (!string.IsNullOrEmpty(xid) && xid.Equals(y.ObjectId, StringComparison.InvariantCulture))
                {
                    return true;
                }
            }

            return false;
        }

        public int GetHashCode(IBuddy obj)
        {
            unchecked
            {
                // Simple hash for a buddy.
                var hash = 13;
                // The hash comes from the ObjectId, using the same culture comparison as Equals,
                // so equal-by-id buddies that are different instances hash alike.
                hash = hash * 7 + StringComparer.InvariantCulture.GetHashCode(obj.ObjectId ?? string.Empty);
                return hash;
            }
        }

        public override string ToString()
        {
            // string.Intern returns one shared instance for each distinct id text.
            return string.Intern("BuddyObjectId: '" + ObjectId + "'");
        }

        protected override void Dispose(bool disposing)
        {
            if(_disposed)
            {
                return;
            }

            if(p_log.IsVerboseEnabled)
            {
                p_log.Verbose($"Dispose({disposing})");
            }

            if (disposing)
            {
                _buddyObject = null;
            }

            // The flag is set only when disposing is true, so after a call with false, a later
            // Dispose(true) still runs its cleanup.
            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
