using System.Linq;
using System.Text.RegularExpressions;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    public static class RegularExpressionHelper
    {
        /// <summary>
        /// Turns a search filter into a pattern: the words must appear in their order, with
        /// anything between them, and '*' stands for any text. "jo*n sm" gives "jo.*n.*sm".
        /// </summary>
        public static string RegexFromFilter(string filter)
        {
            var words = (filter ?? string.Empty).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            return string.Join(".*", words.Select(w => Regex.Escape(w).Replace(@"\*", ".*")));
        }
    }
}
