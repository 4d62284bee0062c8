using System.Collections.Generic;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class ContentServiceTests
    {
        [Fact]
        public void FilterTextGivesADialTargetForNumbersAndClearingEndsTheFilter()
        {
            ProgramPlatform.Start();
            var content = new ContentService();
            var filters = new List<TypeFilterChangedEventArgs>();
            var results = new List<FilteredContentChangedEventArgs>();
            content.FilterChanged += (s, e) => filters.Add(e);
            content.OnContentChanged += (s, e) => results.Add(e);

            content.FilterText = "+46 (8) 123";
            // Setting the same text again raises no FilterChanged, so four changes give three
            // filter events.
            content.FilterText = "+46 (8) 123";
            content.FilterText = "bob";
            content.ClearFilter();

            Assert.Equal(3, filters.Count);
            Assert.Equal("+46 (8) 123", filters[1].OldFilterText);
            // Spaces and parentheses are stripped and the plus kept: "+46 (8) 123" dials
            // "+468123".
            Assert.Equal("+468123", results[0].Content.DialableTarget.Destination);
            Assert.True(results[1].HasFilter);
            // Text that is not a number still filters but gives no dial target.
            Assert.Null(results[1].Content.DialableTarget);
            Assert.False(results[2].HasFilter);
        }
    }
}
