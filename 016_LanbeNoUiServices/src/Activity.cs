using System;
using System.ComponentModel;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// One activity (a planned diversion) of a user. What may be changed comes from its template,
    /// which InitializeAsync looks up together with the call profile.
    /// </summary>
    public sealed class Activity : ContentItemBase, IActivity
    {
        private readonly ActivityDataObject _dataObject;
        private readonly User _user;

        public Activity(ActivityDataObject dataObject, User user)
            : base(Platform.Current.GetLogWriter("ContentService")["Activities"])
        {
            _dataObject = dataObject ?? throw new ArgumentNullException(nameof(dataObject));
            _user = user;
            ObjectId = dataObject.ObjectId;
            // Without its own title an activity shows its common name, and after InitializeAsync
            // the template's display name.
            Title = dataObject.HaveTitle ? dataObject.Title : dataObject.CommonName;
            _dataObject.PropertyChanged += OnDataObject_PropertyChanged;
        }

        /// <summary>
        /// Finds the template among the user's loaded ones, else asks the server, and reads the
        /// call profile.
        /// </summary>
        public async Task InitializeAsync()
        {
            var templateRef = _dataObject.ActivityTemplate;
            IActivityTemplate template = null;
            if (templateRef != null)
            {
                // Loaded templates can be searched only through an ActivityService<IUser>;
                // otherwise the server is asked.
                template = (_user?.ActivityService as ActivityService<IUser>)?.GetTemplateWithObjectId(templateRef.ObjectId);
                var context = ClientService.ClientContext?.Context;
                // Without a client context the template stays null, which makes every Allowed flag
                // false.
                if (template == null && context != null)
                {
                    var output = await context.Core.QueryDataObjectAsync(templateRef).ConfigureAwait(false);
                    var templateObject = output.Result ? output.Value?.AsActivityTemplate() : null;
                    if (templateObject != null)
                        template = await Services.ActivityTemplate.CreateAsync(templateObject).ConfigureAwait(false);
                }
            }
            ActivityTemplate = template;
            // The call profile is loaded even when no template was found.
            CallProfile = await Services.ActivityTemplate.LoadCallProfileAsync(_dataObject.CallProfile).ConfigureAwait(false);
            if (!_dataObject.HaveTitle && template != null)
                Title = template.DisplayName;
        }

        public override ContentItemType ContentType => ContentItemType.Activity;

        public IActivityTemplate ActivityTemplate { get; private set; }

        public ICallProfile CallProfile { get; private set; }

        public bool OpenPhoneAllowed => ActivityTemplate?.AllowOpenPhone ?? false;

        /// <summary>
        /// Open phone is stored as the presence status: UpdateAsync writes Online for open and Busy
        /// otherwise.
        /// </summary>
        public bool OpenPhone => _dataObject.Status == PresenceStatus.Online;

        public bool UntilFurtherNoticeAllowed => ActivityTemplate?.AllowUntilFurtherNotice ?? false;

        public bool UntilFurtherNotice => _dataObject.UntilFurtherNotice;

        public bool NextWorkDayAllowed => ActivityTemplate?.AllowNextWorkDay ?? false;

        public bool NextWorkDay => _dataObject.ToNextWorkDay;

        public bool FromDateAllowed => ActivityTemplate?.AllowFromDate ?? false;

        public bool FromTimeAllowed => ActivityTemplate?.AllowFromTime ?? false;

        public bool ToDateAllowed => ActivityTemplate?.AllowToDate ?? false;

        public bool ToTimeAllowed => ActivityTemplate?.AllowToTime ?? false;

        public bool AllowSetDeviceClasses => _user != null && _user.SupportsDeviceClassForwarding && _user.AllowSetDeviceForwarding;

        public bool AllowReadDeviceClasses => _user != null && _user.SupportsDeviceClassForwarding;

        /// <summary>
        /// Fixed and All both count as fixed, and Mobile and All both count as mobile, so All sets
        /// both flags.
        /// </summary>
        public bool ForFixedDevices => _dataObject.DeviceForwardingClass != DeviceClassForwardingKind.Mobile;

        public bool ForMobileDevices => _dataObject.DeviceForwardingClass is DeviceClassForwardingKind.Mobile or DeviceClassForwardingKind.All;

        public DateTime From => _dataObject.FromDateTimeUtc.ToLocalTime();

        public DateTime? To => _dataObject.ToDateTimeUtc?.ToLocalTime();

        public string FromText => FriendlyTime.FriendlyDateTimeFromDate("", From);

        /// <summary>
        /// Until further notice wins over an end time, and an end time wins over next work day.
        /// With none of them the text is empty.
        /// </summary>
        public string ToText =>
            UntilFurtherNotice ? Resources.ActivityButtonUntilFurtherNotice
            : To is DateTime to ? FriendlyTime.FriendlyDateTimeFromDate("", to)
            : NextWorkDay ? Resources.ActivityButtonUntilNextWorkingDay
            : "";

        public bool IsActive => _dataObject.IsActive;

        public bool DestinationOverrideAllowed => ActivityTemplate?.AllowDestinationOverride ?? false;

        public string DestinationOverride => _dataObject.RedirectNumber;

        public bool HaveOverrideDestination => _dataObject.HaveRedirectNumber;

        public bool IsEditable => _dataObject.ACL.CanUpdate();

        public bool IsRemovable => _dataObject.ACL.CanDelete();

        public PropertyPermission SubjectPermissions => _user?.ActivitySubjectPermission ?? PropertyPermission.ReadOnly;

        public string Subject => _dataObject.Subject;

        public bool HaveSubject => !string.IsNullOrEmpty(_dataObject.Subject);

        public ActivityOrigin Origin => _dataObject.Origin;

        /// <summary>
        /// This gives "From - To", or only the start text when there is no end text.
        /// </summary>
        public string TimeperiodDescription => string.IsNullOrEmpty(ToText) ? FromText : $"{FromText} - {ToText}";

        /// <summary>
        /// Passed once it has ended, active while the server says so, else future; read-only
        /// when the user may not change it.
        /// </summary>
        public ActivityStatus ActivityStatus
        {
            get
            {
                // An inactive activity that has ended is Passed. An inactive one with no end, or a
                // later end, counts as future.
                if (!IsActive && To is DateTime to && to < DateTime.Now)
                    return ActivityStatus.Passed;
                if (IsActive)
                    return IsEditable ? ActivityStatus.Active : ActivityStatus.ActiveReadOnly;
                return IsEditable ? ActivityStatus.Future : ActivityStatus.FutureReadOnly;
            }
        }

        public async Task<bool> DeleteAsync()
        {
            var result = await _dataObject.DeleteAsync().ConfigureAwait(false);
            if (!result)
                p_log.Warn($"Failed to delete activity '{ObjectId}': {result.DetailedText}");
            return result;
        }

        /// <summary>
        /// Writes the values to the data object the way a new activity gets them, and updates it
        /// on the server.
        /// </summary>
        public async Task<bool> UpdateAsync(IActivityTemplate template, bool openPhone, bool untilFurtherNotice, bool nextWorkDay, DateTime from, DateTime? to, string destinationOverride, string message, bool forFixedDevices, bool forMobileDevices, ICallProfile callProfile)
        {
            // The template and the call profile are replaced only when given as these concrete
            // types; otherwise they are kept.
            if (template is ActivityTemplate activityTemplate)
                _dataObject.ActivityTemplate = activityTemplate.ActivityTemplateDataObject;
            _dataObject.ToNextWorkDay = nextWorkDay;
            _dataObject.FromDateTimeUtc = from.ToUniversalTime();
            // The end time is cleared when the activity runs until further notice or to the next
            // work day.
            _dataObject.ToDateTimeUtc = untilFurtherNotice || nextWorkDay ? null : to?.ToUniversalTime();
            _dataObject.Subject = message;
            _dataObject.Status = openPhone ? PresenceStatus.Online : PresenceStatus.Busy;
            // With neither box checked this falls back to Fixed.
            _dataObject.DeviceForwardingClass = forMobileDevices && forFixedDevices ? DeviceClassForwardingKind.All
                : forMobileDevices ? DeviceClassForwardingKind.Mobile : DeviceClassForwardingKind.Fixed;
            // A blank override keeps the current redirect number, so it cannot be cleared here.
            if (!string.IsNullOrWhiteSpace(destinationOverride))
                _dataObject.RedirectNumber = destinationOverride;
            if (callProfile is CallProfile cp)
                _dataObject.CallProfile = cp.DataObject;

            var result = await _dataObject.UpdateAsync().ConfigureAwait(false);
            if (!result)
                p_log.Warn($"Failed to update activity '{ObjectId}': {result.DetailedText}");
            return result;
        }

        public void ForceRefresh()
        {
            // Refresh goes through RunOnUiThread whichever thread raised the change.
            RunOnUiThread(Refresh, nameof(ForceRefresh));
        }

        protected override void Refresh()
        {
            foreach (var name in new[] { nameof(From), nameof(To), nameof(FromText), nameof(ToText), nameof(TimeperiodDescription), nameof(IsActive), nameof(ActivityStatus), nameof(OpenPhone), nameof(Subject), nameof(DestinationOverride) })
                OnPropertyChanged(name);
            base.Refresh();
        }

        private void OnDataObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ForceRefresh();
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing stops the data object from refreshing this activity after it is
            // disposed.
            if (disposing)
                _dataObject.PropertyChanged -= OnDataObject_PropertyChanged;
            base.Dispose(disposing);
        }
    }
}
