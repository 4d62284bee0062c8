using System;
using System.Globalization;
using LanbeNo.Ui.Infrastructure.Properties;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Dates and durations as the lists show them, in the current culture.
    /// </summary>
    public static class FriendlyTime
    {
        /// <summary>
        /// The prefix and the day of the date, with the time of day when includeTime is set. The
        /// day reads Today, Yesterday or Tomorrow when relativeDays is set; a date less than a
        /// week away reads as its weekday when includeWeekday is set; any other as the short date.
        /// No date (default(DateTime)) gives no text.
        /// </summary>
        public static string FriendlyDateTimeFromDate(string prefix, DateTime date, bool includeTime = true, bool relativeDays = true, bool includeWeekday = true)
            => FriendlyDateTimeFromDate(prefix, date, DateTime.Now, includeTime, relativeDays, includeWeekday);

        internal static string FriendlyDateTimeFromDate(string prefix, DateTime date, DateTime now, bool includeTime, bool relativeDays, bool includeWeekday)
        {
            if (date == default(DateTime))
                return string.Empty;
            var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
            var days = (local.Date - now.Date).Days;
            string day;
            if (relativeDays && days == 0)
                day = Resources.Today;
            else if (relativeDays && days == -1)
                day = Resources.Yesterday;
            else if (relativeDays && days == 1)
                day = Resources.Tomorrow;
            else if (includeWeekday && Math.Abs(days) < 7)
                day = local.ToString("dddd", CultureInfo.CurrentCulture);
            else
                day = local.ToString("d", CultureInfo.CurrentCulture);
            return (prefix ?? string.Empty) + (includeTime ? day + " " + FormatLocalizedTimeOnly(local) : day);
        }

        public static string FormatLocalizedTimeOnly(DateTime time) => time.ToString("t", CultureInfo.CurrentCulture);

        /// <summary>
        /// A call duration: "m:ss" below an hour, "h:mm:ss" from an hour on.
        /// </summary>
        public static string FriendlyTimeAsTextFromTimeSpan(TimeSpan timeSpan)
        {
            var hours = (int)timeSpan.TotalHours;
            return hours > 0
                ? $"{hours}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}"
                : $"{timeSpan.Minutes}:{timeSpan.Seconds:00}";
        }

        /// <summary>
        /// Hours, minutes and seconds, leaving out the parts that are zero: 90 seconds give
        /// "1m 30s", an hour gives "1h".
        /// </summary>
        public static string ToShortTextFromTimespan(TimeSpan timeSpan)
        {
            var hours = (int)timeSpan.TotalHours;
            var text = (hours > 0 ? hours + "h " : "")
                + (timeSpan.Minutes > 0 ? timeSpan.Minutes + "m " : "")
                + (timeSpan.Seconds > 0 ? timeSpan.Seconds + "s" : "");
            return text.Length > 0 ? text.TrimEnd() : "0s";
        }
    }
}
