/*
 * Wraps an ActivityButtonDataObject as a UI content item and keeps local, change-notifying copies
 * of its title, explanation, template id, phone state, redirect number, return time, subject and
 * device flags. The constructor loads all of them once and then subscribes to the data object's
 * PropertyChanged, whose handler reloads only the group named by each event. UpdateAsync works the
 * other way: it writes the caller's values onto the data object and asks it to persist them. The
 * call profile is resolved in the background and may arrive after construction. Dispose
 * unsubscribes and drops the data object, after which most members see null and return early or
 * false.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using Welnolin;
    using Welnolin.LanbeNo;
    using LanbeNo.Ui.Infrastructure;
    using Welnolin.LanbeNo.DataObjects.Classes;
    using Welnolin.LanbeNo.Presence;

    public class ActivityButton : ContentItemBase, IActivityButton
    {
        private ActivityButtonDataObject _dataObject;
        private String _activityTemplateId;
        private bool _openPhone;
        private Uri _redirectNumber;
        private ReturnTimeType _returnTimeType;
        private int _addMinutes;
        private TimeSpan _timeOfDay;
        private String _subject;
        /// <summary>
        /// Stays at the enum's default value when the ACL allows neither updating nor reading
        /// Subject.
        /// </summary>
        private PropertyPermission _subjectPermissions;
        private bool _disposed = false;
        /// <summary>
        /// Shared across instances and incremented atomically so each button gets its own numbered
        /// child log writer, even when buttons are built on several threads.
        /// </summary>
        private static int _numInstances;
        private bool _forFixedDevices;
        private bool _forMobileDevices;
        private String _explanation;
        private ICallProfile _callProfile;

        /// <summary>
        /// The base receives the "ContentService"/"Activities" log writer keyed by the new instance
        /// count, e.g. the third button created uses key "3", formatted with the invariant culture.
        /// </summary>
        public ActivityButton(ActivityButtonDataObject buttonObject) : base(Platform.Current.GetLogWriter("ContentService")["Activities"][Interlocked.Increment(ref _numInstances).ToString(CultureInfo.InvariantCulture.NumberFormat)])
        {
            if (buttonObject == null) throw new ArgumentNullException("buttonObject");
            // Must be assigned before LoadReturnTime runs, because that method reads the time
            // values through this field rather than through its parameter.
            this._dataObject = buttonObject;

            this.ObjectId = buttonObject.ObjectId;
            this.Title = buttonObject.CommonName;
            // A button without an explanation gets an empty string, not null.
            this.Explanation = buttonObject.HaveExplanation ? buttonObject.Explanation : "";

            // As in the change handler, a missing template leaves ActivityTemplateId null.
            this.ActivityTemplateId = buttonObject.ActivityTemplate?.ObjectId;

            this.LoadStatus(buttonObject);
            this.RedirectNumber = buttonObject.RedirectNumber;
            this.LoadReturnTime(buttonObject);

            // Assigned to the field directly, so no Subject change notification is raised during
            // construction.
            this._subject = buttonObject.Subject;

            // Update is checked first because write access implies read access; only the stronger
            // permission is kept.
            if (buttonObject.ACL.CanUpdateProperty("Subject"))
                this._subjectPermissions = PropertyPermission.ReadAndWrite;
            else if (buttonObject.ACL.CanReadProperty("Subject"))
                this._subjectPermissions = PropertyPermission.ReadOnly;

            // All sets both device flags; for example Mobile gives fixed false and mobile true.
            this._forFixedDevices = buttonObject.DeviceForwardingClass == DeviceClassForwardingKind.Fixed || buttonObject.DeviceForwardingClass == DeviceClassForwardingKind.All;
            this._forMobileDevices = buttonObject.DeviceForwardingClass == DeviceClassForwardingKind.Mobile || buttonObject.DeviceForwardingClass == DeviceClassForwardingKind.All;

            // Not awaited, so CallProfile can still be null when the constructor returns.
            this.ResolveCallProfile();

            // Removed again in Dispose; the handler keeps the local copies in step with later
            // changes to the data object.
            buttonObject.PropertyChanged += this.OnDataObject_PropertyChanged;
        }

        /// <summary>
        /// async void: no caller observes exceptions from ResolveAsync, so they are logged here.
        /// ConfigureAwait(false) means _callProfile may be assigned off the UI thread.
        /// </summary>
        private async void ResolveCallProfile()
        {
            // The null-conditional covers a call made after Dispose has cleared the field.
            var callProfileReference = this._dataObject?.CallProfile;
            if (callProfileReference != null)
            {
                try
                {
                    var callProfile = await callProfileReference.ResolveAsync().ConfigureAwait(false);
                    if (callProfile != null)
                    {
                        var callProfileDataObject = callProfile.AsCallProfile();
                        // The field is replaced only when resolution yields a profile; a null
                        // result keeps the previous one, and no change notification is raised for
                        // CallProfile.
                        this._callProfile = new CallProfile(callProfileDataObject);
                    }
                }
                catch (Exception error)
                {
                    Platform.Current.GetLogWriter("error").Error("Exception trying to resolve activity button CallProfile", error);
                }
            }
        }

        void OnDataObject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(sender == null || e == null)
                return;

            // Read once into a local because Dispose can clear the field at any time.
            var dataObject = this._dataObject;
            if (dataObject == null)
                return;

            switch (e.PropertyName)
            {
                case "CommonName":
                    this.LoadTitle(dataObject);
                    break;
                case "Status":
                    this.LoadStatus(dataObject);
                    break;
                case "ActivityTemplate":
                    this.ActivityTemplateId = dataObject.ActivityTemplate?.ObjectId;
                    break;
                // All four time-related names recompute the whole return time, since they share
                // the AddMinutes, TimeOfDay and ReturnTimeType properties.
                case "AddMinutes":
                case "TimeOfDay":
                case "ToNextWorkDay":
                case "UntilFurtherNotice":
                    this.LoadReturnTime(dataObject);
                    break;
                case "RedirectNumber":
                    this.RedirectNumber = dataObject.RedirectNumber;
                    break;
                case "Explanation":
                    this.LoadExplanation(dataObject);
                    break;
                case "Subject":
                    this.Subject = dataObject.Subject;
                    break;
                case "DeviceForwardingClass":
                    this.ForFixedDevices = dataObject.DeviceForwardingClass == DeviceClassForwardingKind.Fixed || dataObject.DeviceForwardingClass == DeviceClassForwardingKind.All;
                    this.ForMobileDevices = dataObject.DeviceForwardingClass == DeviceClassForwardingKind.Mobile || dataObject.DeviceForwardingClass == DeviceClassForwardingKind.All;
                    break;
                // Starts a new background resolution; the old profile remains visible until it
                // completes.
                case "CallProfile":
                    this.ResolveCallProfile();
                    break;
            }
        }

        public override ContentItemType ContentType
        {
            get
            {
                return ContentItemType.ActivityButton;
            }
        }

        public String Subject
        {
            get
            {
                return this._subject;
            }
            set
            {
                if (this._subject != value)
                {
                    this._subject = value;
                    this.OnPropertyChanged("Subject");
                }
            }
        }

        public bool SubjectAllowsWrite
        {
            get
            {
                return this._subjectPermissions == PropertyPermission.ReadAndWrite;
            }
        }

        /// <summary>
        /// True for both ReadOnly and ReadAndWrite, so write permission always implies read
        /// permission here.
        /// </summary>
        public bool SubjectAllowsRead
        {
            get
            {
                return this._subjectPermissions == PropertyPermission.ReadOnly || this._subjectPermissions == PropertyPermission.ReadAndWrite;
            }
        }

        public PropertyPermission SubjectPermissions
        {
            get { return this._subjectPermissions; }
        }

        public TimeSpan TimeOfDay
        {
            get
            {
                return this._timeOfDay;
            }
            set
            {
                if (this._timeOfDay != value)
                {
                    this._timeOfDay = value;
                    this.OnPropertyChanged("TimeOfDay");
                }
            }
        }

        public int AddMinutes
        {
            get
            {
                return this._addMinutes;
            }
            set
            {
                if (this._addMinutes != value)
                {
                    this._addMinutes = value;
                    this.OnPropertyChanged("AddMinutes");
                }
            }
        }

        public bool HasRedirectNumber
        {
            get
            {
                return this._redirectNumber != null;
            }
        }

        public Uri RedirectNumber
        {
            get
            {
                return this._redirectNumber;
            }
            set
            {
                // Uri's equality operator compares values, so assigning an equal but distinct Uri
                // raises no notification.
                if (this._redirectNumber != value)
                {
                    this._redirectNumber = value;
                    this.OnPropertyChanged("RedirectNumber");
                }
            }
        }

        public ReturnTimeType ReturnTimeType
        {
            get
            {
                return this._returnTimeType;
            }
            set
            {
                if (this._returnTimeType != value)
                {
                    this._returnTimeType = value;
                    this.OnPropertyChanged("ReturnTimeType");
                }
            }
        }

        public bool OpenPhone
        {
            get
            {
                return this._openPhone;
            }
            set
            {
                if (this._openPhone != value)
                {
                    this._openPhone = value;
                    this.OnPropertyChanged("OpenPhone");
                }
            }
        }

        public String ActivityTemplateId
        {
            get
            {
                return this._activityTemplateId;
            }
            set
            {
                if (this._activityTemplateId != value)
                {
                    this._activityTemplateId = value;
                    this.OnPropertyChanged("ActivityTemplateId");
                }
            }
        }

        public ActivityButtonDataObject DataObject
        {
            get
            {
                return _dataObject;
            }
            set
            {
                // Only swaps the reference and notifies; it does not reload the local copies or
                // move the PropertyChanged subscription.
                if (this._dataObject != value)
                {
                    this._dataObject = value;
                    this.OnPropertyChanged("DataObject");
                }
            }
        }

        public bool ForFixedDevices
        {
            get
            {
                return this._forFixedDevices;
            }
            set
            {
                if (this._forFixedDevices != value)
                {
                    this._forFixedDevices = value;
                    this.OnPropertyChanged("ForFixedDevices");
                }
            }
        }

        public bool ForMobileDevices
        {
            get
            {
                return this._forMobileDevices;
            }
            set
            {
                if (this._forMobileDevices != value)
                {
                    this._forMobileDevices = value;
                    this.OnPropertyChanged("ForMobileDevices");
                }
            }
        }

        public bool CanActivate
        {
            get
            {
                // False once the data object is gone, e.g. after Dispose.
                return this.DataObject?.CanActivate ?? false;
            }
        }

        public bool CanCreate
        {
            get
            {
                var dataObject = this.DataObject;
                // Asks the ACL whether objects of the activity button type may be created, using
                // the type's NAME constant.
                return dataObject != null && dataObject.ACL.CanCreate(ActivityButtonDataObject.NAME);
            }
        }

        public bool CanUpdate
        {
            get
            {
                var dataObject = this.DataObject;
                return dataObject != null && dataObject.ACL.CanUpdate();
            }
        }

        public bool CanDelete
        {
            get
            {
                var dataObject = this.DataObject;
                return dataObject != null && dataObject.ACL.CanDelete();
            }
        }

        void LoadTitle(ActivityButtonDataObject buttonObject)
        {
            this.Title = buttonObject.CommonName;
        }

        void LoadExplanation(ActivityButtonDataObject buttonObject)
        {
            this.Explanation = buttonObject.HaveExplanation ? buttonObject.Explanation : "";
        }

        /// <summary>
        /// Online sets OpenPhone to true and Busy sets it to false; any other status leaves
        /// OpenPhone unchanged.
        /// </summary>
        void LoadStatus(ActivityButtonDataObject buttonObject)
        {
            switch (buttonObject.Status)
            {
                case PresenceStatus.Online:
                    this.OpenPhone = true;
                    break;
                case PresenceStatus.Busy:
                    this.OpenPhone = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Zeroes whichever time value the type does not use. For example, Clock yields AddMinutes
        /// 0 and the data object's TimeOfDay, and Further yields TimeOfDay zero and its AddMinutes.
        /// ReturnTimeType is set last, so its listeners see the new time values already in place.
        /// </summary>
        void LoadReturnTime(ActivityButtonDataObject buttonObject)
        {
            var returnTimeType = ReturnTimeTypeFrom(buttonObject.TimeType);
            switch (returnTimeType)
            {
                case ReturnTimeType.AbsoluteTime:
                    this.AddMinutes = 0;
                    this.TimeOfDay = this._dataObject.TimeOfDay;
                    break;
                case ReturnTimeType.Further:
                    this.TimeOfDay = TimeSpan.Zero;
                    this.AddMinutes = this._dataObject.AddMinutes;
                    break;
                case ReturnTimeType.Unspecific:
                case ReturnTimeType.NextWorkingDay:
                case ReturnTimeType.UntilFurtherNotice:
                    this.AddMinutes = 0;
                    this.TimeOfDay = TimeSpan.Zero;
                    break;
            }
            this.ReturnTimeType = returnTimeType;
        }

        /// <summary>
        /// Time types without a case fall back to Unspecific, the same as None.
        /// </summary>
        static ReturnTimeType ReturnTimeTypeFrom(ActivityButtonTimeType timeType)
        {
            switch (timeType)
            {
                case ActivityButtonTimeType.Clock:
                    return ReturnTimeType.AbsoluteTime;

                case ActivityButtonTimeType.Further:
                    return ReturnTimeType.Further;

                case ActivityButtonTimeType.None:
                    return ReturnTimeType.Unspecific;

                case ActivityButtonTimeType.NextWorkDay:
                    return ReturnTimeType.NextWorkingDay;

                case ActivityButtonTimeType.UntilFurtherNotice:
                    return ReturnTimeType.UntilFurtherNotice;

                default:
                    return ReturnTimeType.Unspecific;
            }
        }

        public void Activate()
        {
            // The activation task is started but not awaited, so its outcome is not seen here.
            if (this.CanActivate)
                this.DataObject.ActivateAsync();
        }

        public String Explanation
        {
            get
            {
                return this._explanation;
            }
            set
            {
                this.SetValue(ref this._explanation, value, "Explanation");
            }
        }

        public ICallProfile CallProfile
        {
            get
            {
                return this._callProfile;
            }
        }

        /// <summary>
        /// Reports failure through the returned result rather than by throwing for disposed
        /// objects, an invalid title, an invalid time, or a failed save. Earlier assignments
        /// already made on the data object remain when it returns early.
        /// </summary>
        public async Task<ILanbeNoAsyncResult> UpdateAsync(IActivityTemplate activityTemplate,
                                                         String title,
                                                         bool openPhone,
                                                         bool untilFurtherNotice,
                                                         bool nextWorkDay,
                                                         DateTime? to,
                                                         int addMinutes,
                                                         String destination,
                                                         String subject,
                                                         bool forFixedDevices,
                                                         bool forMobileDevices,
                                                         ICallProfile callProfile)
        {
            var dataObject = this._dataObject;
            if (dataObject == null)
                return new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.InvalidActivityButtonInformation, ""));

            // The argument must be the concrete ActivityTemplate, because its data object is
            // assigned directly.
            ActivityTemplate theObject = (ActivityTemplate)activityTemplate;
            dataObject.ActivityTemplate = theObject.ActivityTemplateDataObject;

            try{ dataObject.CommonName = title; }
            catch (Exception error)
            {
                Platform.Current.GetLogWriter("error").Error("Exception trying to update activity button CommonName '" + title + "'", error);
                return new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.InvalidActivityButtonInformation, ""));
            }

            if (openPhone)
            {
                // Opening the phone clears any redirect. Otherwise the destination becomes a tel:
                // URI, e.g. "123" becomes "tel:123", and a blank destination gives null.
                dataObject.Status = PresenceStatus.Online;
                dataObject.RedirectNumber = null;
            }
            else
            {
                dataObject.Status = PresenceStatus.Busy;
                dataObject.RedirectNumber = String.IsNullOrWhiteSpace(destination) ? null : new Uri("tel:" + destination);
            }

            // Only one time property is written, chosen in this order: until further notice, next
            // work day, a clock time, then minutes to add.
            if (untilFurtherNotice)
                dataObject.UntilFurtherNotice = true;
            else if (nextWorkDay)
                dataObject.ToNextWorkDay = true;
            else if (to != null)
            {
                try
                {
                    var time = to.Value;
                    // Only hour and minute are kept; for example 14:35:50 becomes 14:35:00 and the
                    // date is dropped.
                    dataObject.TimeOfDay = new TimeSpan(0, time.Hour, time.Minute, 0);
                }
                catch (Exception error)
                {
                    Platform.Current.GetLogWriter("error").Error(string.Format("Exception trying to update activity button to time '{0}'", to.Value), error);
                    return new LanbeNoAsyncResult(new LanbeNoResult(StatusCode.InvalidActivityButtonInformation, ""));
                }
            }
            else
                dataObject.AddMinutes = addMinutes;

            // Without write permission, the subject argument is ignored.
            if (this.SubjectAllowsWrite)
                dataObject.Subject = subject;

            // If neither device flag is set, Fixed is used, the same as fixed only.
            if(forMobileDevices && forFixedDevices)
                dataObject.DeviceForwardingClass = DeviceClassForwardingKind.All;
            else if (forMobileDevices)
                dataObject.DeviceForwardingClass = DeviceClassForwardingKind.Mobile;
            else
                dataObject.DeviceForwardingClass = DeviceClassForwardingKind.Fixed;

            // Only this concrete CallProfile type is applied; null or any other implementation
            // leaves the data object's profile as it is.
            if(callProfile is CallProfile callProfileDS)
                dataObject.CallProfile = callProfileDS.DataObject;

            var result = await dataObject.UpdateAsync().ConfigureAwait(false);

            // Only ErrorCode.OK maps to Success; any other code gives
            // InvalidActivityButtonInformation with the data object's detailed text.
            return new LanbeNoAsyncResult(new LanbeNoResult(result.Code == ErrorCode.OK ? StatusCode.Success : StatusCode.InvalidActivityButtonInformation, result.DetailedText));
        }

        public void Delete()
        {
            if (this.CanDelete)
                this.DataObject?.DeleteAsync().Forget();
        }

        public override void OnClick()
        {
            // Both single and double click activate the button before the base handling runs.
            this.Activate();
            base.OnClick();
        }

        public override void OnDoubleClick()
        {
            this.Activate();
            base.OnDoubleClick();
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls after a disposing call do nothing.
            if (this._disposed)
                return;

            if (disposing)
            {
                var dataObject = this._dataObject;
                this._dataObject = null;
                if (dataObject != null)
                {
                    dataObject.PropertyChanged -= this.OnDataObject_PropertyChanged;
                }
            }

            // A call with disposing false leaves the flag unset, so a later Dispose(true) still
            // unsubscribes.
            this._disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
