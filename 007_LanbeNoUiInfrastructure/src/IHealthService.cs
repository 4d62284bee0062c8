using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Interface definition for a service that support holding healt reports, defined in Health Domains
    /// </summary>
    public interface IHealthService : IDisposable
    {
        /// <summary>
        /// Raised when the overall health state changes, for example after a report is set or a
        /// domain is cleared.
        /// </summary>
        event EventHandler HealthStatusChanged;

        /// <summary>
        /// Gets the domains that are available.
        /// </summary>
        IEnumerable<IHealthDomain> Domains { get; }

        /// <summary>
        /// True when at least one domain is available.
        /// </summary>
        bool HasDomains { get; }

        /// <summary>
        /// Clears all reports in the domain with the given id.
        /// </summary>
        void ClearDomain(string domainId);

        /// <summary>
        /// Lets a domain and its display name be known before any report is added to it.
        /// </summary>
        void PreRegisterDomain(string domainId, string displayname);

        /// <summary>
        /// Adds/updates a health report to the domain with the specified id.
        /// </summary>
        /// <param name="domainId"></param>
        /// <param name="report"></param>
        /// <param name="displayNotification"></param>
        void SetHealthState(string domainId, IHealthReport report, bool displayNotification = false);
    }
}
