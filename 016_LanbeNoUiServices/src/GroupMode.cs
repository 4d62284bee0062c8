/*
 * Wraps a telephony group mode data object as a display item. It copies the data object's name,
 * availability, ring mode, queue limits and overflow destination at construction, then mirrors
 * later changes through a PropertyChanged subscription. Each setter raises this object's own
 * notification only when the value actually differs. Relation checks and hashing delegate to the
 * data object, equality compares ObjectId, and Dispose removes the subscription.
 */
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public sealed class GroupMode : LanbeNoDataObject, IGroupMode
    {
        #region Fields

        /// <summary>
        /// The wrapped source may be null, in which case nothing is mirrored and both IsRelated
        /// overloads return false.
        /// </summary>
        public readonly TelephonyGroupModeDataObject _modeDataObject;

        private bool _disposed;
        private PresenceStatus _availability;
        private GroupRingMode? _ringMode;
        private int? _maxQueueSize;
        private TimeSpan? _queueTime;
        private Uri _overflowDestination;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// With a null argument nothing is copied or subscribed, so ObjectId, Title and all
        /// nullable values keep their defaults.
        /// </summary>
        public GroupMode(TelephonyGroupModeDataObject modeDataObject)
        {
            _modeDataObject = modeDataObject;
            SetLogger(Platform.Current.GetLogWriter("Groups"));

            if (modeDataObject != null)
            {
                ObjectId = modeDataObject.ObjectId;
                SetTitle(modeDataObject.CommonName);
                // Availability is assigned to the field rather than through its private setter, so
                // it raises no notification here. The values below go through their setters and
                // notify whenever the copied value is not null.
                _availability = modeDataObject.Availability;
                RingMode = modeDataObject.RingMode;
                MaxQueueSize = modeDataObject.MaxQueueSize;
                QueueTimeSeconds = modeDataObject.MaxQueueTime;
                OverflowDestination = modeDataObject.Overflow;
                // The subscription is made only after the initial copy. Until Dispose removes it,
                // the data object holds a reference to this instance.
                modeDataObject.PropertyChanged += OnModeDataObject_PropertyChanged;
            }
        }

        #endregion Constructors

        #region Properties

        public ContentItemType ContentType => ContentItemType.GroupMode;
        public PresenceStatus Availability
        {
            get { return _availability; }
            private set
            {
                // This guard stops repeated identical updates from raising notifications, and the
                // same pattern is used in every setter below.
                if (_availability != value)
                {
                    _availability = value;
                    OnPropertyChanged(nameof(Availability));
                }
            }
        }
        /// <summary>
        /// Group modes carry no image, so Picture is always null and HavePicture always false.
        /// </summary>
        public BitmapImage Picture => null;
        public bool HavePicture => false;
        public GroupRingMode? RingMode
        {
            get { return _ringMode; }
            set
            {
                if (_ringMode != value)
                {
                    _ringMode = value;
                    OnPropertyChanged(nameof(RingMode));
                }
            }
        }
        public int? MaxQueueSize
        {
            get { return _maxQueueSize; }
            set
            {
                if (_maxQueueSize != value)
                {
                    _maxQueueSize = value;
                    OnPropertyChanged(nameof(MaxQueueSize));
                }
            }
        }
        public TimeSpan? QueueTimeSeconds
        {
            get { return _queueTime; }
            set
            {
                if (_queueTime != value)
                {
                    _queueTime = value;
                    OnPropertyChanged(nameof(QueueTimeSeconds));
                }
            }
        }
        public Uri OverflowDestination
        {
            get { return _overflowDestination; }
            set
            {
                if (_overflowDestination != value)
                {
                    _overflowDestination = value;
                    OnPropertyChanged(nameof(OverflowDestination));
                }
            }
        }

        #endregion Properties

        #region Private Members

        /// <summary>
        /// Only the six listed property names are mirrored, and any other name is ignored.
        /// </summary>
        private void OnModeDataObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // The verbose check avoids building the interpolated message when verbose logging is
            // off. A missing logger counts as disabled.
            if (_log?.IsVerboseEnabled ?? false)
            {
                _log?.Verbose($"OnModeDataObjectPropertyChanged('{e.PropertyName}')");
            }

            switch (e.PropertyName)
            {
                case nameof(TelephonyGroupModeDataObject.CommonName):
                    Title = _modeDataObject.CommonName;
                    break;
                case nameof(TelephonyGroupModeDataObject.Availability):
                    Availability = _modeDataObject.Availability;
                    break;
                case nameof(TelephonyGroupModeDataObject.RingMode):
                    RingMode = _modeDataObject.RingMode;
                    break;
                case nameof(TelephonyGroupModeDataObject.MaxQueueSize):
                    MaxQueueSize = _modeDataObject.MaxQueueSize;
                    break;
                case nameof(TelephonyGroupModeDataObject.MaxQueueTime):
                    QueueTimeSeconds = _modeDataObject.MaxQueueTime;
                    break;
                case nameof(TelephonyGroupModeDataObject.Overflow):
                    OverflowDestination = _modeDataObject.Overflow;
                    break;
            }
        }

        #endregion Private Members

        #region Public Methods

        public bool IsRelated(TGroupMembership membership)
        {
            // When there is no data object, the result is false.
            return _modeDataObject?.IsRelated(membership) ?? false;
        }

        public bool IsRelated(IGroup group)
        {
            // Only the concrete Group type is considered, so any other IGroup implementation, or
            // null, gives false.
            return group is Group g && IsRelated(g.Membership);
        }

        public void UpdateToGroupMode(IGroupMode groupMode)
        {
            // Only the title is copied, and every other mirrored value is left as it is.
            Title = groupMode.Title;
        }

        public bool Equals(IGroupMode other)
        {
            var oid = ObjectId;
            // Both ids must be non-blank and equal under an invariant-culture comparison. For
            // example, "a1" against "a1" gives true, while two blank ids give false, even for the
            // same instance.
            return !string.IsNullOrWhiteSpace(other?.ObjectId) && !string.IsNullOrWhiteSpace(oid) && oid.Equals(other.ObjectId, StringComparison.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IGroupMode);
        }

        public override int GetHashCode()
        {
            // Without a data object the hash is 0. Otherwise it is the data object's own hash.
            if (_modeDataObject is null)
            {
                return 0;
            }
            return _modeDataObject.GetHashCode();
        }

        public override string ToString()
        {
            return $"'{Title}':'{ObjectId}'";
        }

        #endregion Public Methods

        #region IDisposabe interface implementation

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Unsubscribing happens only on the disposing path, so a finalizer-style call touches
            // no other object.
            if (disposing)
            {
                if (_modeDataObject != null)
                {
                    _modeDataObject.PropertyChanged -= OnModeDataObject_PropertyChanged;
                }
            }

            // After a call with false the flag stays false, so a later Dispose(true) still
            // unsubscribes.
            _disposed = disposing;
            base.Dispose(disposing);
        }

        #endregion IDisposabe interface implementation
    }
}
