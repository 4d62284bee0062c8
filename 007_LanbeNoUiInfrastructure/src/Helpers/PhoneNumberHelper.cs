using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    /// <summary>
    /// Tidies phone numbers typed or found in directories before they are dialled or compared.
    /// </summary>
    public static class PhoneNumberHelper
    {
        private const string Separators = " \t\u00A0-()./";

        private static readonly string[] Schemes = { "tel:", "callto:" };

        private static readonly Regex Dialable = new Regex(@"^\+?[0-9*#]*[0-9][0-9*#]*$");

        /// <summary>
        /// Drops spaces and the separators people write into numbers: "+46 (8) 123-45" gives
        /// "+46812345". Null gives an empty string.
        /// </summary>
        public static string Cleanup(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                return string.Empty;
            var result = new StringBuilder(phoneNumber.Length);
            foreach (var c in phoneNumber)
            {
                if (Separators.IndexOf(c) < 0)
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Cleans the number and drops a leading "tel:" or "callto:", as links carry it.
        /// </summary>
        public static string ScrubbDestination(string destination)
        {
            var clean = Cleanup(destination);
            foreach (var scheme in Schemes)
            {
                if (clean.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                    return clean.Substring(scheme.Length);
            }
            return clean;
        }

        /// <summary>
        /// True for a number the phone system can dial: after scrubbing, digits with '*' and '#'
        /// and at most a leading '+', holding at least one digit.
        /// </summary>
        public static bool IsDialable(string phoneNumber)
        {
            return Dialable.IsMatch(ScrubbDestination(phoneNumber));
        }
    }
}
