/*
 * Wraps one schedule entry for display and editing. Its Title joins the time span with a
 * description or activity reason, and its status text reports either an open diversion or a
 * formatted reason and redirect target. The edit command hands execution to a callback supplied by
 * the owner.
 */
using System;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Schedule
{ 
    public class EventItemViewModel : ScheduleEventViewModelBase
    {
        public EventItemViewModel(Action<EventItemViewModel> editMethod)
        {
            // DelegateCommand runs editMethod with whatever command parameter the view binds, so
            // the owner decides which item gets edited.
            EditCommand = new DelegateCommand<EventItemViewModel>(editMethod);
        }

        /// <summary>
        /// Assignments are discarded, so the title is always derived. With StartTime "08:00",
        /// EndTime "09:00" and Description "Meeting", it yields "08:00-09:00 Meeting". Description
        /// wins over Reason.
        /// </summary>
        public override string Title
        {
            get
            {
                string time = Timespan;
                string description = Description;
                if (!string.IsNullOrEmpty(description))
                    return time+" "+description;

                string reason = Reason;
                if (!string.IsNullOrEmpty(reason))
                    return time+" "+reason;

                if (!string.IsNullOrEmpty(time))
                    return time;

                return "";
            }
            set
            { }
        }

        /// <summary>
        /// The default new entry is a one-hour slot from 12:00 to 13:00.
        /// </summary>
        public static TimeSpan GetDefaultStartTime()
        {
            return new TimeSpan(12, 0, 0);
        }

        public static TimeSpan GetDefaultEndTime()
        {
            return new TimeSpan(13, 0, 0);
        }

        public DelegateCommand<EventItemViewModel> EditCommand { get; }

        public override void UpdateStatusText()
        {
            // An open diversion overrides the formatted text, whatever the reason or redirect
            // target.
            if (IsOpenDiversion)
            {
                StatusText = Resources.divertWithOpenPhone;
                return;
            }

            StatusText = string.Format(Resources.ShortCloseDescription,
                Reason, RedirectNumberDisplayName);
        }
    }
}
