using LanbeNo.Ui.Infrastructure.Helpers;
using Xunit;

namespace LanbeNo.Tests.Infrastructure
{
    public class PhoneNumberHelperTests
    {
        /// <summary>
        /// Spaces, brackets, dashes and dots go, the leading + stays, and null gives an empty
        /// string.
        /// </summary>
        [Theory]
        [InlineData("+46 (8) 123-45.67", "+4681234567")]
        [InlineData(null, "")]
        public void CleanupDropsSeparators(string input, string expected)
        {
            Assert.Equal(expected, PhoneNumberHelper.Cleanup(input));
        }

        [Fact]
        public void ScrubbDestinationDropsTheLinkScheme()
        {
            // The tel scheme is dropped whatever its case. A sip address is left as it is.
            Assert.Equal("+4681234", PhoneNumberHelper.ScrubbDestination("TEL:+46 8 1234"));
            Assert.Equal("sip:1234", PhoneNumberHelper.ScrubbDestination("sip:1234"));
        }

        /// <summary>
        /// A + counts only at the start, and a number needs at least one digit: "*21#" dials, "*#"
        /// does not.
        /// </summary>
        [Theory]
        [InlineData("+46 8 123 45", true)]
        [InlineData("callto:1234", true)]
        [InlineData("*21#", true)]
        [InlineData("*#", false)]
        [InlineData("+", false)]
        [InlineData("12+34", false)]
        [InlineData("john.smith", false)]
        [InlineData("", false)]
        public void IsDialable(string input, bool expected)
        {
            Assert.Equal(expected, PhoneNumberHelper.IsDialable(input));
        }

        [Fact]
        public void FilterWordsMatchInOrderWithWildcards()
        {
            // Filter words must match in order, * is a wildcard, and the text is lowered before
            // matching.
            var regex = new System.Text.RegularExpressions.Regex(RegularExpressionHelper.RegexFromFilter("jo*n sm"));

            Assert.Matches(regex, "John Smith".ToLowerInvariant());
            Assert.DoesNotMatch(regex, "smith john");
            // Regex characters in the filter are escaped.
            Assert.Equal(@"a\.b", RegularExpressionHelper.RegexFromFilter("a.b"));
        }
    }
}
