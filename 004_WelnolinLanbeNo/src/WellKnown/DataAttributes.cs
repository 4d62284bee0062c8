namespace Welnolin.LanbeNo.WellKnown
{
    /// <summary>
    /// Attribute names of the server's data-object classes, as the data-object classes read them.
    /// </summary>
    public static class DataAttributes
    {
        /// <summary>
        /// Values must match the server's attribute names exactly; changing one breaks reading that
        /// attribute.
        /// </summary>
        public static class ActivityMaster
        {
            public const string ActivityTemplate = "activityTemplate";
            public const string CallProfile = "callProfile";
            public const string DaysInMonth = "daysInMonth";
            public const string DeviceForwarding = "deviceForwarding";
            public const string DurationMinutes = "durationMinutes";
            public const string FromDate = "fromDate";
            public const string Months = "months";
            public const string RedirectNumber = "redirectNumber";
            public const string StartTime = "startTime";
            public const string Status = "status";
            public const string Subject = "subject";
            public const string ToDate = "toDate";
            public const string WeekDays = "weekDays";
            public const string WeekInterval = "weekInterval";
        }

        /// <summary>
        /// Each nested class holds the attribute names of the data-object class of the same name.
        /// </summary>
        public static class Button
        {
            public const string Description = "description";
        }

        public static class CallProfile
        {
            public const string Address = "address";
            public const string CallUri = "callUri";
            public const string Kind = "kind";
        }

        public static class CustomAction
        {
            public const string ActionType = "actionType";
            public const string Preconditions = "preconditions";
            public const string ShellExec = "shellExec";
        }
    }
}
