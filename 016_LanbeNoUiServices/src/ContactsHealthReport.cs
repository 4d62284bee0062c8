/*
 * Maps a name lookup provider state to a health entry. The status is Ok for every state except
 * Failed, which shows as Disabled. The subtitle is the matching localized status text.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Properties;

    public class ContactsHealthReport : HealthReport
    {
        public ContactsHealthReport(string id) : base(id)
        {
        }

        internal void SetProviderState(NameLookupProviderState providerState)
        {
            // UnInitialized and Initializing also count as Ok; only Failed lowers the status.
            HealthStatus state = providerState != NameLookupProviderState.Failed
                ? HealthStatus.Ok
                : HealthStatus.Disabled;
            string subtitle;

            switch (providerState)
            {
                case NameLookupProviderState.UnInitialized:
                    subtitle = Resources.OutlookStatusUninitialized;
                    break;

                case NameLookupProviderState.Initializing:
                    subtitle = Resources.OutlookStatusInitializing;
                    break;

                case NameLookupProviderState.Initialized:
                    subtitle = Resources.OutlookStatusInitialized;
                    break;

                case NameLookupProviderState.Failed:
                    subtitle = Resources.OutlookStatusFailed;
                    break;

                default:
                    // A state outside the four known values throws before State or Subtitle are
                    // assigned, so the report keeps its previous values.
                    throw new ArgumentOutOfRangeException(nameof(providerState), providerState, null);
            }

            State = state;
            Subtitle = subtitle;
        }
    }
}
