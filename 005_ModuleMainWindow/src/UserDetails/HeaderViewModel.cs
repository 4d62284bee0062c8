/*
 * Drives the header of the user details area: picture or fallback glyph, title and extension,
 * in-call flag, overall availability, and three status tiles held by a DetailsPresenceViewModel
 * (fixed device line state, fixed device presence and Teams status). OnLoad reads the context's
 * current user once, fills every value and subscribes to the user's PropertyChanged; OnUnload
 * removes that subscription. Each relevant user property change is routed to a matching update
 * method. That method runs on the UI thread and recomputes colours, glyphs and texts through
 * DeviceStatusFormatter.
 */
using ModuleMainWindow.Helpers;
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;

namespace ModuleMainWindow.UserDetails
{
    public class HeaderViewModel : DetailsContentBaseViewModel
    {
        #region fields

        private BitmapImage? _image;

        private string? _glyph;

        private string? _title;

        private string? _subtitle;
        private string? _subsubtitle;

        private bool _inCall;
        private AggregatedAvailability _availability;

        private DetailsPresenceViewModel _presenceViewModel;

        #endregion fields

        #region constructor

        public HeaderViewModel()
        {
            // A default glyph, so the header has something to show before any image is set.
            _glyph = "a";
            _presenceViewModel = new DetailsPresenceViewModel();
        }

        #endregion constructor

        #region properties

        public DetailsPresenceViewModel PresenceViewModel => _presenceViewModel;

        public BitmapImage? Image
        {
            get
            {
                return _image;
            }
            set
            {
                if (_image != value)
                {
                    _image = value;
                    OnPropertyChanged(nameof(Image));
                    // because we have a default value for a glyph the 
                    // logical switch must be flipped here.
                    OnPropertyChanged(nameof(Glyph));
                }
            }
        }

        public string? Glyph
        {
            get
            {
                return _glyph;
            }
            set
            {
                if (_glyph != value)
                {
                    _glyph = value;
                    OnPropertyChanged(nameof(Glyph));
                }
            }
        }

        /// <summary>
        /// A glyph made only of whitespace counts as absent.
        /// </summary>
        public bool HaveGlyph => !string.IsNullOrWhiteSpace(_glyph);

        public bool HaveImage => _image != null;

        public bool InCall
        {
            get
            {
                return _inCall;
            }
            set
            {
                if (_inCall != value)
                {
                    _inCall = value;
                    OnPropertyChanged(nameof(InCall));
                }
            }
        }

        public AggregatedAvailability Availability
        {
            get
            {
                return _availability;
            }
            set
            {
                if (_availability != value)
                {
                    _availability = value;
                    OnPropertyChanged(nameof(Availability));
                }
            }
        }

        private void SetAvailability(AggregatedAvailability availability)
        {
            Availability = availability;
        }

        public string? Title
        {
            get
            {
                return _title;
            }
            set
            {
                // The comparison is culture-invariant and treats two nulls as equal, so assigning
                // the same text, or null twice, raises no notification. Subtitle and SubSubtitle
                // follow the same rule.
                if (string.Equals(_title, value, StringComparison.InvariantCulture) == false)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string? Subtitle
        {
            get
            {
                return _subtitle;
            }
            set
            {
                if (string.Equals(_subtitle, value, StringComparison.InvariantCulture) == false)
                {
                    _subtitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                }
            }
        }

        public string? SubSubtitle
        {
            get
            {
                return _subsubtitle;
            }
            set
            {
                if (string.Equals(_subsubtitle, value, StringComparison.InvariantCulture) == false)
                {
                    _subsubtitle = value;
                    OnPropertyChanged(nameof(SubSubtitle));
                }
            }
        }

        #endregion

        #region methods

        protected override void OnLoad()
        {
            // Throws when loaded without a context or without a current user.
            var user = Context?.CurrentUser ?? throw new InvalidOperationException("There is no user to load");

            // A user without a picture clears whatever image was shown before.
            var image = user.Picture;
            if (image != null)
            {
                Image = image;
            }
            else
            {
                Image = null;
            }

            InCall = user.HaveCall;

            Title = user.Title;
            Subtitle = user.Extension;

            // All three status tiles are filled before the subscription below. The header
            // therefore starts from the user's present state and then follows later changes.
            UpdateFixedDeviceLineState(user);
            UpdateFixedDevicePresence(user);
            UpdateTeamsStatus(user);

            // Each OnLoad must be matched by an OnUnload, which removes this handler. Otherwise
            // every user change would be handled more than once.
            user.PropertyChanged += OnUser_PropertyChanged;

            SetAvailability(user.Availability);
        }

        protected override void OnUnload()
        {
            var user = Context?.CurrentUser;
            if (user != null)
            {
                user.PropertyChanged -= OnUser_PropertyChanged;
            }
        }

        private void OnUser_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender is taken to be the user that raised the event; a sender that is not an
            // IUser would make this cast throw.
            var user = (IUser)sender;
#pragma warning disable CS8604 // Possible null reference argument.
            switch (e.PropertyName)
            {
                case nameof(user.DiversionCode):
                case nameof(user.PresenceStatus):
                case nameof(user.DiversionMessage):
                    // Diversion and presence changes refresh the presence tile only for users that
                    // support device-class forwarding. For other users, the tile keeps the values
                    // set in OnLoad.
                    if (user.SupportsDeviceClassForwarding)
                    {
                        LanbeNoObject.RunOnUiThread(UpdateFixedDevicePresence, user, nameof(OnUser_PropertyChanged));
                    }

                    break;

                case nameof(user.AggregatedLineState):
                case nameof(user.UnconditionalForwardDestination):
                    LanbeNoObject.RunOnUiThread(UpdateFixedDeviceLineState, user, nameof(OnUser_PropertyChanged));
                    break;

                case nameof(user.HaveCall):
                    LanbeNoObject.RunOnUiThread(UpdateLineState, user, nameof(OnUser_PropertyChanged));
                    break;

                case nameof(user.Availability):
                    // Here the availability value is read on the event's thread and passed to the
                    // UI thread. The other cases pass the user instead and read its values on the
                    // UI thread.
                    LanbeNoObject.RunOnUiThread(SetAvailability, user.Availability, nameof(OnUser_PropertyChanged));
                    break;

                case nameof(user.HasTeamsStatus):
                case nameof(user.TeamsAvailability):
                case nameof(user.TeamsActivity):
                    LanbeNoObject.RunOnUiThread(UpdateTeamsStatus, user, nameof(OnUser_PropertyChanged));
                    break;
            }
#pragma warning restore CS8604 // Possible null reference argument.
        }

        private void UpdateLineState(IUser user)
        {
            InCall = user.HaveCall;
        }

        private void UpdateFixedDeviceLineState(IUser user)
        {
            var status = user.AggregatedLineState;
            var uncondDest = user.UnconditionalForwardDestination;

            // The line state and the unconditional forward destination both feed the colour, the
            // glyph and the description, so a change to either one refreshes all three.
            var color = DeviceStatusFormatter.GetLineStatusColor(status, uncondDest);
            var glyph = DeviceStatusFormatter.GetLineStatusGlyph(status, uncondDest);
            var description = DeviceStatusFormatter.GetLineStateDescription(status, uncondDest);

            var presenceViewModel = _presenceViewModel;
            if (presenceViewModel != null)
            {
                presenceViewModel.FixedDeviceLinestate.Glyph = glyph;
                presenceViewModel.FixedDeviceLinestate.Background = color;
                presenceViewModel.FixedDeviceLinestate.Title = description;
            }
        }

        private void UpdateFixedDevicePresence(IUser user)
        {

            var presenceStatus = user.PresenceStatus;
            var diversionCode = user.DiversionCode;
            var isDiverted = user.IsDiverted;
            var presenceDescription = user.PresenceDescription;
            // The diversion message is formatted into the tile's subtitle. The colour also takes
            // the diverted flag into account, while the glyph depends on the presence status
            // alone.
            var presenceMessage = DeviceStatusFormatter.GetPresenceMessage(user.DiversionMessage);

            var color = DeviceStatusFormatter.GetPresenceStatusColor(presenceStatus, isDiverted);
            var glyph = DeviceStatusFormatter.GetPresenceStatusGlyph(presenceStatus);
            var description = DeviceStatusFormatter.GetPresenceDescription(presenceStatus, diversionCode, presenceDescription, null);

            var presenceViewModel = _presenceViewModel;
            if (presenceViewModel != null)
            {
                presenceViewModel.FixedDevicePresence.Glyph = glyph;
                presenceViewModel.FixedDevicePresence.Background = color;
                presenceViewModel.FixedDevicePresence.Title = description;
                presenceViewModel.FixedDevicePresence.Subtitle = presenceMessage;
                // The tile is visible only when the user has a presence monitor, but its other
                // values are updated either way.
                presenceViewModel.FixedDevicePresence.IsVisible = user.HasPresenceMonitor;
            }
        }

        private void UpdateTeamsStatus(IUser user)
        {
            // Without a Teams status, the tile is hidden and its other values are left unchanged.
            if (!user.HasTeamsStatus)
            {
                var teamsStatus = _presenceViewModel;
                if (teamsStatus != null)
                {
                    teamsStatus.TeamsStatus.IsVisible = false;
                }

                return;
            }

            var availability = user.TeamsAvailability;
            var activity = user.TeamsActivity;

            var color = DeviceStatusFormatter.GetTeamsAvailabilityColor(availability);
            var description = DeviceStatusFormatter.GetTeamsDescription(availability, activity);

            var presenceViewModel = _presenceViewModel;
            if (presenceViewModel != null)
            {
                // The tile always uses the same glyph; only its colour and description change with
                // Teams availability and activity.
                presenceViewModel.TeamsStatus.Glyph = "o";
                presenceViewModel.TeamsStatus.Background = color;
                presenceViewModel.TeamsStatus.Title = description;
                presenceViewModel.TeamsStatus.IsVisible = true;
            }
        }

        #endregion
    }
}
