using System;
using System.Globalization;
using System.Threading;
using LanbeNo.Ui.Infrastructure;
using Xunit;

namespace LanbeNo.Tests.Infrastructure
{
    public class FriendlyTimeTests
    {
        /// <summary>
        /// A fixed "now" keeps the relative day words independent of the clock. It falls on a
        /// Thursday, which the weekday checks below rely on.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 10, 15, 0, 0);

        private static string Friendly(DateTime date, bool includeTime = true, bool relativeDays = true, bool includeWeekday = true)
        {
            // The invariant culture fixes dates as month/day/year and weekday names in English.
            // The finally block puts the thread's own culture back for later tests.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                return FriendlyTime.FriendlyDateTimeFromDate("At ", date, Now, includeTime, relativeDays, includeWeekday);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NearDaysReadRelativeThenAsWeekdayThenAsDate()
        {
            Assert.Equal("At Today 09:30", Friendly(new DateTime(2026, 12, 10, 9, 30, 0)));
            // With includeTime off, even a relative day word is shown without its time.
            Assert.Equal("At Yesterday", Friendly(new DateTime(2026, 12, 9, 23, 0, 0), includeTime: false));
            Assert.Equal("At Tomorrow", Friendly(new DateTime(2026, 12, 11), includeTime: false));
            // Five days back still reads as a weekday. The next line's seven days back falls back
            // to the date.
            Assert.Equal("At Saturday", Friendly(new DateTime(2026, 12, 5), includeTime: false));
            Assert.Equal("At 12/03/2026", Friendly(new DateTime(2026, 12, 3), includeTime: false));
            // A default date gives an empty string, without the prefix.
            Assert.Equal("", Friendly(default(DateTime)));
        }

        [Fact]
        public void WithoutRelativeDaysOrWeekdaysTheDateIsShown()
        {
            // With relative days off, today reads as its weekday.
            Assert.Equal("At Thursday", Friendly(new DateTime(2026, 12, 10), false, relativeDays: false));
            Assert.Equal("At 12/10/2026", Friendly(new DateTime(2026, 12, 10), false, false, false));
        }

        [Fact]
        public void Durations()
        {
            // 307 s is 5 min 7 s. Below one hour there is no hour part.
            Assert.Equal("5:07", FriendlyTime.FriendlyTimeAsTextFromTimeSpan(TimeSpan.FromSeconds(307)));
            Assert.Equal("1:02:03", FriendlyTime.FriendlyTimeAsTextFromTimeSpan(new TimeSpan(1, 2, 3)));
            Assert.Equal("1m 30s", FriendlyTime.ToShortTextFromTimespan(TimeSpan.FromSeconds(90)));
            Assert.Equal("1h", FriendlyTime.ToShortTextFromTimespan(TimeSpan.FromHours(1)));
            // Zero parts are dropped, but zero itself still reads "0s".
            Assert.Equal("0s", FriendlyTime.ToShortTextFromTimespan(TimeSpan.Zero));
        }
    }
}
