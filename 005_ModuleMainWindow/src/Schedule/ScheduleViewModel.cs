/*
 * Presents one work schedule as a selectable view model. The constructor fixes the title formatter
 * and computes an initial status text. InitializeAsync then copies a Schema into the properties,
 * loading the activity template and resolving the call profile through the current user's
 * services. The title comes from the supplied formatter or from a default built on Order, and a
 * change to Order raises a Title change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using static Welnolin.LanbeNo.Core.WorkSchedule;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Schedule
{
    public class ScheduleViewModel : ScheduleEventViewModelBase
    {
        public delegate String TitleFormatter();

        private int _order;
        private bool _isActiveSchedule;
        private bool _isTemplate;
        /// <summary>
        /// Set only from the constructor and SetTitleFormatter, which both replace null with the
        /// default formatter.
        /// </summary>
        private TitleFormatter _titleFormatter;

        public ObservableCollection<EventItemViewModel> Events { get; } = new ObservableCollection<EventItemViewModel>();

        public ScheduleViewModel(TitleFormatter formatter = null)
        {
            IsUnselectable = false;
            SelectScheduleCommand = new DelegateCommand(OnSelectScheduleCommand);
            _titleFormatter = formatter ?? GetDefaultFormatter();
            UpdateStatusText();
        }

        public async Task InitializeAsync(Schema schemaObject, DiversionDestinationProvider destinationProvider)
        {
            ObjectId = schemaObject.Id;
            _isTemplate = schemaObject.IsTemplate;

            Description = schemaObject.Name.AtmostOrEmpty(40);
            // Every later property is assigned only after this load completes, and a failure here
            // leaves them unassigned.
            ActivityTemplate = await ModuleMainWindowModule.Client.CurrentUser.ActivityService.LoadActivityTemplateAsync(schemaObject.PABXCode);
            // CallProfile is left untouched when the schema has no profile id or the profiles are
            // not loaded, and it is set to null when no profile matches the id.
            if (schemaObject.CallProfileId != null)
            {
                var callProfiles = ModuleMainWindowModule.Client.CurrentUser.CallProfileService.CallProfiles;
                if (callProfiles != null)
                {
                    var cp = callProfiles.FirstOrDefault(c => c.ObjectId == schemaObject.CallProfileId);
                    CallProfile = cp;
                }
            }

            IsActiveSchedule = schemaObject.Active;
            RedirectNumber = schemaObject.RedirectNumber;
            // Days are only ever set to true, so a day missing from the schema keeps whatever
            // value it already had.
            if (schemaObject.Days != null)
            {
                foreach (var day in schemaObject.Days)
                {
                    switch (day.Id)
                    {
                        case DayOfWeek.Monday:
                            Monday = true;
                            break;

                        case DayOfWeek.Tuesday:
                            Tuesday = true;
                            break;

                        case DayOfWeek.Wednesday:
                            Wednesday = true;
                            break;

                        case DayOfWeek.Thursday:
                            Thursday = true;
                            break;

                        case DayOfWeek.Friday:
                            Friday = true;
                            break;

                        case DayOfWeek.Saturday:
                            Saturday = true;
                            break;

                        case DayOfWeek.Sunday:
                            Sunday = true;
                            break;
                    }
                }
            }

            // ToShortTimeString formats with the current culture, so the text differs between
            // locales.
            StartTime = schemaObject.OpenTime.ToDateTime().ToShortTimeString();
            EndTime = schemaObject.CloseTime.ToDateTime().ToShortTimeString();
            IsOpenDiversion = schemaObject.Flags.HasFlag(SchemaFlag.Open);
            ForMobileDevices = schemaObject.Flags.HasFlag(SchemaFlag.MobileDevices);
            ForFixedDevices = schemaObject.Flags.HasFlag(SchemaFlag.FixedDevices);
            // The display name is refreshed before UpdateStatusText because the closed-diversion
            // status text includes it.
            UpdateRedirectNumberDisplayname(destinationProvider);
            UpdateStatusText();
        }

        private TitleFormatter GetDefaultFormatter()
        {
            // Order is read each time the lambda runs, so the title follows later Order changes.
            return () => String.Format(Resources.WorkWeekNr, Order);
        }

        public void SetTitleFormatter(TitleFormatter formatter)
        {
            _titleFormatter = formatter ?? GetDefaultFormatter();
        }

        private void OnSelectScheduleCommand()
        {
            IsSelected = true;
        }

        public DelegateCommand SelectScheduleCommand { get; }

        public Boolean IsActiveSchedule
        {
            get { return _isActiveSchedule; }
            set { Set(ref _isActiveSchedule, value); }
        }

        /// <summary>
        /// A formatter that returns null also falls back to the default title.
        /// </summary>
        public override String Title => _titleFormatter?.Invoke() ?? GetDefaultFormatter()();

        public Int32 Order
        {
            get { return _order; }
            set
            {
                // Title is raised only when Set reports a change, because the default title is
                // built from Order.
                if (Set(ref _order, value)) OnPropertyChanged(nameof(Title));
            }
        }

        public Boolean IsTemplate
        {
            get { return _isTemplate; }
            set { Set(ref _isTemplate, value); }
        }

        public override void UpdateStatusText()
        {
            // An open diversion takes priority and shows only Reason. Otherwise, a non-empty
            // Reason shows Reason with the redirect display name, and with no Reason the status is
            // empty.
            if (IsOpenDiversion) StatusText = String.Format(Resources.ShortOpenPhoneBreakDescription, Reason);
            else if (!String.IsNullOrEmpty(Reason)) StatusText = String.Format(Resources.ShortCloseDescription, Reason, RedirectNumberDisplayName);
            else StatusText = "";
        }

        public override String ToString()
        {
            return Title;
        }
    }
}
