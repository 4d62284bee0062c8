using System.Collections.Generic;
using Welnolin;
using Welnolin.Log;
using Xunit;

namespace LanbeNo.Tests.Welnolin
{
    public class LogWriterTests
    {
        [Fact]
        public void MultiWriterFiltersByLevelAndPrefixesLines()
        {
            var lines = new List<string>();
            var sink = SimpleLogWriter.Create("Calls", LogLevel.Verbose, lines.Add);
            LogWriter log = new MultiLogWriter("Calls", LogLevel.Info, sink, null);

            var call = log["call#1"];
            call.Debug("dropped");
            call.Info("answered");
            call.Warn("on hold");
            // The child writer follows the parent's level when it writes, so from here on only
            // Error and above reach the sink, and the Warn below is dropped.
            log.Level = LogLevel.Error;
            call.Warn("dropped too");
            call.Critical("lost");

            Assert.False(call.IsDebugEnabled);
            Assert.Equal(3, lines.Count);
            Assert.EndsWith("] <call#1> answered ", lines[0]);
            Assert.EndsWith("] <call#1> on hold ", lines[1]);
            Assert.EndsWith("] <call#1> lost ", lines[2]);
        }
    }
}
