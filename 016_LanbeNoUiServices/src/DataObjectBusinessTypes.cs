namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The versions of the server's data object classes from which a business feature is served.
    /// </summary>
    internal static class DataObjectBusinessTypes
    {
        /// <summary>
        /// The activity data object carries a call profile from version 4.
        /// </summary>
        public const int CallProfile = 4;
    }
}
