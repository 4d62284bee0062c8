using System;
using Welnolin;
using Xunit;

namespace LanbeNo.Tests.Welnolin
{
    public class PlatformTests
    {
        [Fact]
        public void ConfigureStartsOnceAndRegistersLogSourcesIgnoringCase()
        {
            global::Welnolin.Platform platform = LanbeNo.Tests.Platform.ProgramPlatform.Start();

            Assert.True(global::Welnolin.Platform.HasBeenInitialized);
            Assert.Equal(PlatformConfigureResult.Start, platform.Configure().Value);
            // Source names ignore case and give the same writer. An unregistered name throws
            // instead of creating one.
            Assert.Same(platform.GetLogWriter("TESTS"), platform.GetLogWriter("tests"));
            Assert.NotNull(platform.GetLogWriter("warning"));
            Assert.Throws<InvalidOperationException>(() => platform.GetLogWriter("NoSuchSource"));
        }
    }
}
