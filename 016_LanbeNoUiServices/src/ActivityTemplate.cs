using System;
using System.Linq;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// An activity template of the server: what an activity made from it may set and its defaults.
    /// Its call profile is looked up when the template is made (CreateAsync).
    /// </summary>
    public sealed class ActivityTemplate : ContentItemBase, IActivityTemplate
    {
        private ActivityTemplate(ActivityTemplateDataObject dataObject)
            : base(Platform.Current.GetLogWriter("ContentService")["Activities"])
        {
            ActivityTemplateDataObject = dataObject ?? throw new ArgumentNullException(nameof(dataObject));
            ObjectId = dataObject.ObjectId;
            Title = dataObject.CommonName;
        }

        public static async Task<ActivityTemplate> CreateAsync(ActivityTemplateDataObject dataObject)
        {
            var template = new ActivityTemplate(dataObject);
            template.CallProfile = await LoadCallProfileAsync(dataObject.CallProfile).ConfigureAwait(false);
            return template;
        }

        /// <summary>
        /// The call profile a reference points at, or null when there is none or it can't be read.
        /// </summary>
        internal static async Task<ICallProfile> LoadCallProfileAsync(DataObjectReference reference)
        {
            var context = ClientService.ClientContext?.Context;
            if (reference == null || context == null)
                return null;
            var output = await context.Core.QueryDataObjectAsync(reference).ConfigureAwait(false);
            var dataObject = output.Result ? output.Value?.AsCallProfile() : null;
            return dataObject != null ? new CallProfile(dataObject) : null;
        }

        internal ActivityTemplateDataObject ActivityTemplateDataObject { get; }

        public override ContentItemType ContentType => ContentItemType.ActivityTemplate;

        public int PabxCode => ActivityTemplateDataObject.PABXCode;

        public string DisplayName => ActivityTemplateDataObject.CommonName;

        /// <summary>
        /// Whether the phone may be opened or closed is a choice only when the template lists
        /// the open status among its statuses.
        /// </summary>
        public bool AllowOpenPhone => ActivityTemplateDataObject.AllowStatus.Contains(PresenceStatus.Online);

        public bool AllowUntilFurtherNotice => ActivityTemplateDataObject.AllowUntilFurtherNotice;

        public bool AllowNextWorkDay => ActivityTemplateDataObject.AllowNextWorkday;

        public bool AllowFromDate => ActivityTemplateDataObject.AllowFromDate;

        public bool AllowFromTime => ActivityTemplateDataObject.AllowFromTime;

        public bool AllowToDate => ActivityTemplateDataObject.AllowToDate;

        public bool AllowToTime => ActivityTemplateDataObject.AllowToTime;

        public bool AllowDestinationOverride => ActivityTemplateDataObject.AllowRedirectNumber;

        public bool DefaultNextWorkDay => ActivityTemplateDataObject.DefaultNextWorkday;

        public bool DefaultUntilFurtherNotice => ActivityTemplateDataObject.DefaultUntilFurtherNotice;

        public bool DefaultOpenPhone => ActivityTemplateDataObject.Status == PresenceStatus.Online;

        public TimeSpan DefaultRelativeTime => ActivityTemplateDataObject.DefaultRelativeTime;

        public ICallProfile CallProfile { get; private set; }

        /// <summary>
        /// Device classes can be chosen when the current user may forward per device class.
        /// </summary>
        public bool AllowSetDeviceClasses
        {
            get
            {
                var user = ClientService.ClientContext?.CurrentUser;
                return user != null && user.SupportsDeviceClassForwarding && user.AllowSetDeviceForwarding;
            }
        }

        public bool DefaultForMobileDevices => ActivityTemplateDataObject.DeviceForwardingClass is DeviceClassForwardingKind.Mobile or DeviceClassForwardingKind.All;

        /// <summary>
        /// Fixed devices are the default whenever the template does not name mobile devices only.
        /// </summary>
        public bool DefaultForFixedDevices => ActivityTemplateDataObject.DeviceForwardingClass != DeviceClassForwardingKind.Mobile;

        public string DefaultReturnTimeDescription =>
            DefaultUntilFurtherNotice ? Resources.ActivityButtonUntilFurtherNotice
            : DefaultNextWorkDay ? Resources.ActivityButtonUntilNextWorkingDay
            : DefaultRelativeTime > TimeSpan.Zero ? FriendlyTime.ToShortTextFromTimespan(DefaultRelativeTime)
            : "";

        /// <summary>
        /// Creates an activity for the current user with the template's defaults, from now on.
        /// </summary>
        public Task<bool> CreateDefaultActivity()
        {
            var activityService = ClientService.ClientContext?.CurrentUser?.ActivityService;
            if (activityService == null)
                return Task.FromResult(false);

            var from = DateTime.Now;
            DateTime? to = DefaultUntilFurtherNotice || DefaultNextWorkDay ? (DateTime?)null : from.Add(DefaultRelativeTime);
            return activityService.CreateActivityAsync(ObjectId, DefaultOpenPhone, DefaultUntilFurtherNotice, DefaultNextWorkDay,
                from, to, null, null, DefaultForFixedDevices, DefaultForMobileDevices, CallProfile);
        }

        public override string ToString() => $"'{DisplayName}' ({PabxCode})";
    }
}
