/*
 * Mirrors either a live group status or a plain group mode into bindable properties for the UI.
 * LoadState picks the source. With a status object it copies the mode id, title, availability,
 * source and description, and works out whether reverting to the schedule or activating a mode is
 * allowed. With only a group mode it copies the title and availability. It then subscribes to that
 * object's PropertyChanged, so later changes flow through the handlers into the same setters, and
 * each setter raises a notification only when the value differs. Clear and Dispose detach the
 * handlers, and RevertToSchedule and ActivateMode pass commands on to the status object.
 */
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public sealed class ActiveGroupMode : ContentItemBase, IActiveGroupMode
    {
        private bool _disposed;

       
        /// <summary>
        /// Live status object given to LoadState; null when only a group mode was supplied or after
        /// Clear or Dispose, and the handler and command paths check for that before use.
        /// </summary>
        private TGroupStatus _status;

       
        /// <summary>
        /// Stored on every load, but observed only when no status was supplied, since LoadState
        /// subscribes to it only in that branch.
        /// </summary>
        private IGroupMode _groupMode;

       
        // Holds this group mode's description, should only be available on the (active) status object, the (schedule) group mode does not have this.
        private string _description = "";

        
        private GroupModeSource _source;

        
        private PresenceStatus _availability;

        
        private bool _canRevertToSchema;

        
        private bool _canActivateMode;

        
        /// <summary>
        /// Mode id the status currently reports; both Equals overloads compare against it.
        /// </summary>
        private string _activeModeId;

      
        /// <summary>
        /// Takes its log writer from the platform's Groups log, indexed by the class name.
        /// </summary>
        public ActiveGroupMode()
            : base(Platform.Current.GetLogWriter("Groups")["ActiveGroupMode"])
        {
        }

        /// <summary>
        /// Earlier subscriptions are not detached here, so Clear should run before loading a
        /// different source.
        /// </summary>
        public void LoadState(TGroupStatus status, IGroupMode groupMode)
        {
            _status = status;
            _groupMode = groupMode;

            if (status != null) 
            {
                p_log?.Verbose($"Initiating from group status object: '{status.Title}': '{status.ObjectId}' => '{status.ModeId}'..");

                Title = status.Title;
                // ObjectId takes the mode id rather than the status object's own id, so the item
                // is identified by the active mode.
                ObjectId = status.ModeId;

                ActiveModeId = status.ModeId;
                // Null values fall back to defaults here, whereas the change handler ignores a
                // null Availability and keeps the previous value.
                Availability = status.Availability.GetValueOrDefault();
                Source = status.Source.GetValueOrDefault();
                Description = status.Description;
                CanRevertToSchema = CanRevertToSchedule(status);
                // Runs after _status is assigned above, so it returns true on this branch.
                CanActivateMode = ValidateCanSetMode();

                status.PropertyChanged += OnStatus_PropertyChanged;
            }
            else if (groupMode != null) 
            {
                p_log?.Verbose($"Initiating from group mode '{groupMode.Title}': '{groupMode.ObjectId}'");

                // Without a status there is no mode id, source or description; ActiveModeId stays
                // null, so both Equals overloads return false.
                ObjectId = groupMode.ObjectId;
                Title = groupMode.Title;
                Availability = groupMode.Availability;

                groupMode.PropertyChanged += OnGroupMode_PropertyChanged;
            }
        }

        /// <summary>
        /// Nulls the fields before unsubscribing, so a status event arriving meanwhile finds
        /// _status null and is ignored; the displayed values stay as they were.
        /// </summary>
        public void Clear() 
        {
            var status = _status;
            var groupMode = _groupMode;

            _status = null;
            _groupMode = null;

            if (status != null) 
            {
                status.PropertyChanged -= OnStatus_PropertyChanged;
            }

            if (groupMode != null) 
            {
                groupMode.PropertyChanged -= OnGroupMode_PropertyChanged;
            }
        }

      
        /// <summary>
        /// Content type is not supported for this item, and every read throws.
        /// </summary>
        public override ContentItemType ContentType => throw new NotSupportedException();

        public PresenceStatus Availability 
        {
            get => _availability;
            private set 
            {
                if (_availability != value)
                {
                    _availability = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ActiveModeId 
        {
            get => _activeModeId;
            private set 
            {
                // A null current value always counts as a change: null?.Equals gives null and ??
                // true lets the branch run, so even a first assignment of null raises a
                // notification; non-null values are compared using the invariant culture.
                if (!_activeModeId?.Equals(value, StringComparison.InvariantCulture) ?? true)
                {
                    p_log?.Verbose($"ActiveModeId changed to: {value}");

                    _activeModeId = value;
                    OnPropertyChanged();
                }
            }
        }

        

        public string Description 
        {
            get => _description;
            private set 
            {
                // Same null rule as ActiveModeId; since Description starts empty, loading a null
                // description counts as a change.
                if (! _description?.Equals(value, StringComparison.InvariantCulture) ?? true) 
                {
                    _description = value;
                    OnPropertyChanged();
                }
            }
        }

        public GroupModeSource Source 
        {
            get => _source;
            private set 
            {
                if (_source != value) 
                {
                    _source = value;
                    OnPropertyChanged();
                    // The revert option depends on the source, so it is recomputed from the stored
                    // status after each source change.
                    CanRevertToSchema = CanRevertToSchedule(_status);
                }
            }
        }

        public bool CanActivateMode 
        {
            get => _canActivateMode;
            private set 
            {
                if (_canActivateMode != value) 
                {
                    _canActivateMode = value;
                    OnPropertyChanged();
                }
            }       
        }

        public bool CanRevertToSchema 
        {
            get => _canRevertToSchema;
            private set 
            {
                if (_canRevertToSchema != value) 
                {
                    _canRevertToSchema = value;
                    OnPropertyChanged();
                }
            }       
        }

        private bool ValidateCanSetMode()
        {
            p_log?.Verbose($"ValidateCanSetMode() : [{_status != null}]");

            // Can only change if status is available..
            return _status != null;
        }

        // Can revert to schedule when a source exists and the current source of the status is not the schedule..
        private static bool CanRevertToSchedule(TGroupStatus status) => status.Source switch {
            null => false,
            GroupModeSource.Schema or GroupModeSource.Default => false,
            _ => true,
        };

        
        
        
        private void OnGroupMode_PropertyChanged(object sender, PropertyChangedEventArgs e) 
        {
            p_log?.Verbose($"Mode property '{e.PropertyName}' changed..");

            // Only Title and Availability are mirrored from a group mode; other property names are
            // ignored.
            switch (e.PropertyName) {
                case nameof(Title):
                    Title = _groupMode.Title;
                    break;
                case nameof(Availability):
                    Availability = _groupMode.Availability;
                    break;
                default:
                    return; // Do nothing..
            }
        }

        private void OnStatus_PropertyChanged(object sender, PropertyChangedEventArgs e) 
        {
            // Reads the field once so a concurrent Clear cannot null it between the check and the
            // uses below.
            var status = _status;

            if (status == null) { /* Too late, no event handling!! */ return; }

            p_log?.Verbose($"Status property '{e.PropertyName}' changed..");

            switch (e.PropertyName) {
                case nameof(Welnolin.LanbeNo.Telephony.TGroupStatus.ModeId):
                    ActiveModeId = status.ModeId;
                    break;
                case nameof(Welnolin.LanbeNo.Telephony.TGroupStatus.Title):
                    Title = status.Title;
                    break;
                case nameof(Welnolin.LanbeNo.Telephony.TGroupStatus.Source):
                    // A null source leaves Source unchanged but still recomputes
                    // CanRevertToSchema, which is false for a null source.
                    if (status.Source != null) 
                    {
                        Source = (GroupModeSource)status.Source;
                    }
                    CanRevertToSchema = CanRevertToSchedule(status);
                    break;
                case nameof(Welnolin.LanbeNo.Telephony.TGroupStatus.Description):
                    Description = status.Description;
                    break;
                case nameof(Welnolin.LanbeNo.Telephony.TGroupStatus.Availability):
                    PresenceStatus? availability = status.Availability;
                    // A null availability keeps the previous value instead of resetting it.
                    if (availability != null)
                    {
                        Availability = (PresenceStatus)availability;
                    }
                    break;
            }
        }

        /// <summary>
        /// Does nothing without a status or when the source is null, Schema or Default; otherwise
        /// the revert task is handed to Forget rather than awaited.
        /// </summary>
        public void RevertToSchedule()
        {
            var status = _status;
            if (status != null && CanRevertToSchedule(status)) 
            {
                status.RevertToSchema().Forget();
            }            
        }

        /// <summary>
        /// Needs a loaded status and a mode with a non-blank ObjectId, otherwise it returns
        /// silently; ConfigureAwait(true) resumes on the captured context.
        /// </summary>
        public async void ActivateMode(IGroupMode mode)
        {
            if (ValidateCanSetMode())
            {
                if (!string.IsNullOrWhiteSpace(mode?.ObjectId)) 
                {
                    await _status.SetMode(mode.ObjectId).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Equal only when this item has a non-blank active mode id that matches the other's, so an
        /// item loaded from a group mode alone never equals anything.
        /// </summary>
        public bool Equals(IActiveGroupMode other) 
        {
            var id = ActiveModeId;
            return ((other != null) && 
                !string.IsNullOrWhiteSpace(id) && 
                id.Equals(other.ActiveModeId, StringComparison.InvariantCulture));
        }

        /// <summary>
        /// Matches the active mode id against a plain mode's ObjectId; for example, active id "m1"
        /// equals a mode whose ObjectId is "m1".
        /// </summary>
        public bool Equals(IGroupMode other)
        {
            return ((other != null) && !string.IsNullOrWhiteSpace(ActiveModeId) &&
                    ActiveModeId.Equals(other.ObjectId, StringComparison.InvariantCulture));
        }

        public override string ToString() => $"'{Title}':'{ActiveModeId}'";

        /// <summary>
        /// Detaches from both sources in the same way as Clear.
        /// </summary>
        protected override void Dispose(bool disposing) 
        {
            if (_disposed) { return; }
            if (disposing)
            {
                var status = _status;
                _status = null;
                if (status != null) 
                {
                    status.PropertyChanged -= OnStatus_PropertyChanged;
                }
                var groupMode = _groupMode;
                _groupMode = null;
                if (groupMode != null) 
                {
                    groupMode.PropertyChanged -= OnGroupMode_PropertyChanged;
                }
            }
            _disposed = disposing;
        }
    }
}
