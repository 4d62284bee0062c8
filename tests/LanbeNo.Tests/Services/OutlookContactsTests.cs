using System.Collections.Generic;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.OutlookInterop;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class OutlookContactsTests
    {
        [Fact]
        public void WithoutOutlookTheProviderFailsAndHoldsNoContacts()
        {
            ProgramPlatform.Start();
            using (var outlook = new OutlookContactsInterop())
            {
                var states = new List<NameLookupProviderState>();
                outlook.ProviderStateChanged += (s, e) => states.Add(e.State);
                outlook.InitializeAsync(null).Wait();

                Assert.Equal(new List<NameLookupProviderState> { NameLookupProviderState.Initializing, NameLookupProviderState.Failed }, states);
                Assert.False(outlook.IsInitialized);
                Assert.Empty(outlook.Contacts);
                Assert.False(outlook.AddContact(null).Result);
            }
        }
    }
}
