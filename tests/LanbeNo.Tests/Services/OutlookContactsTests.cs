using System.Threading;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services.Outlook;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class OutlookContactsTests
    {
        [Fact]
        public void WithoutOutlookTheProviderFailsAndHoldsNoContacts()
        {
            ProgramPlatform.Start();
            using (var outlook = new OutlookContacts())
            using (var failed = new ManualResetEventSlim())
            {
                // Subscribe before Initialize so a failure raised at once is not missed.
                outlook.ProviderStateChanged += (s, e) => { if (e.State == NameLookupProviderState.Failed) failed.Set(); };
                outlook.Initialize();

                // Without Outlook the provider reaches Failed asynchronously; wait up to 5 s.
                Assert.True(failed.Wait(5000));
                Assert.Equal(NameLookupProviderState.Failed, outlook.ProviderStatus);
                Assert.Empty(outlook.Contacts);
                // A failed provider refuses to add contacts and returns false.
                Assert.False(outlook.AddContact(null).Result);
            }
        }
    }
}
