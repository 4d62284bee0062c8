using Welnolin;
using Xunit;

namespace LanbeNo.Tests.Welnolin
{
    public class PhoneNumberTests
    {
        [Fact]
        public void TryParseNormalizesSpellingsOfOneNumber()
        {
            Assert.True(PhoneNumber.TryParse("tel:+46 (8) 123-45;phone-context=x", out var a));
            Assert.True(PhoneNumber.TryParse("sip:+4681234 5@pbx.example", out var b));
            // Spaces, brackets, dashes, the tel: parameters and the sip: host are all dropped,
            // leaving the same digits.
            Assert.Equal("+46812345", a.ToString());
            Assert.Equal(a, b);

            // A failed parse also sets the out value to null.
            Assert.False(PhoneNumber.TryParse("alice", out var none));
            Assert.Null(none);
            // A plus is refused once digits precede it.
            Assert.False(PhoneNumber.TryParse("12+3", out _));
            Assert.Throws<System.FormatException>(() => PhoneNumber.Parse("--"));
        }
    }
}
