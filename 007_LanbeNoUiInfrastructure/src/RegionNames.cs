namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Prism region names. Region lookups go by string, so each value must match the name its view
    /// registers, or no region is found.
    /// </summary>
    public static class RegionNames
    {
        // Regions on Shell
        public const string HeaderRegion              = "HeaderRegion";
        public const string NavigationRegion          = "NavigationRegion";
        public const string MainContentRegion         = "MainContentRegion";

        // Regions on HomeView
        public const string ContentRegion             = "ContentRegion";
        public const string OverviewRegion            = "OverviewRegion";

        // Regions on Login->LoginView
        public const string LoginRegion               = "LoginRegion";
        public const string ForgotPasswordRegion      = "ForgotPasswordRegion";

        // Regions on Overview Dial tile
        public const string CallDialpad               = "CallDialpad";

        // Regions on ChangePassword page
        public const string ChangePasswordRegion      = "ChangePasswordRegion";

        // Regions on StatisticsConsoleView
        public const string SystemStatisticsConsoleRegion = "SystemStatisticsConsoleRegion";
    }
}
