using System.Collections.Generic;
using System.Linq;
using Welnolin.Collections.Specialized;
using Welnolin.Media;
using Xunit;

namespace LanbeNo.Tests.Welnolin
{
    public class PropertyStoreTests
    {
        private sealed class Provider : PropertyProvider, PropertyProviderAggregate
        {
            public readonly List<PropertyProvider> Children = new List<PropertyProvider>();
            public IReadOnlyList<string> Keys => new[] { "Codec" };
            public string GetValue(string key) => key == "Codec" ? "PCMU" : null;
            public bool TryGetDouble(string key, out double value) { value = 0; return false; }
            public bool TryGetInt64(string key, out long value) { value = 0; return false; }
            public IEnumerable<PropertyProvider> GetProviders() => Children;
        }

        [Fact]
        public void SharedStoreJoinsPrefixedProvidersAndLiveAggregates()
        {
            var device = new Provider();
            var store = new SharedPropertyStore();
            store.RegisterProvider(device, "Capture_");
            store.RegisterProviderAggregate(device);

            // A provider registered with a prefix answers only under the prefixed key. Its
            // aggregate registration does not add the bare key.
            Assert.Equal("PCMU", store["Capture_Codec"]);
            Assert.Null(store["Codec"]);

            var metrics = MediaFrameMetrics.Create("Write_");
            metrics.Increment(MediaFrameResult.TooLate);
            // The child is added after registration, so the store must query aggregates live
            // rather than copy them.
            device.Children.Add(metrics);

            Assert.Equal("1", store["Write_TooLate"]);
            // The Count property must agree with enumerating the store.
            Assert.Equal(store.Count, store.Count());
            // Results that were never incremented still appear as keys.
            Assert.True(store.Contains("Write_Success"));
        }
    }
}
