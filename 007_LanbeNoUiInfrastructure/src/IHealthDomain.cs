using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A named group of health reports, each identified by its id. Status reflects the domain's
    /// current state.
    /// </summary>
    public interface IHealthDomain
    {
        /// <summary>
        /// Settable, unlike the title, so the domain's identity can be assigned after construction.
        /// </summary>
        string ObjectId { get; set; }

        /// <summary>
        /// Gets the title
        /// </summary>
        string Title { get; }

        IEnumerable<IHealthReport> Items { get; }

        /// <summary>
        /// Returns a flag indicating whether the domain is empty.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Returns the current state of the domain
        /// </summary>
        HealthStatus Status { get; }

        /// <summary>
        /// Removes every report, after which IsEmpty is expected to be true.
        /// </summary>
        void Clear();

        /// <summary>
        /// Returns health report with the specified identifier.
        /// </summary>
        /// <param name="id">The id of the health report you wish to retrieve.</param>
        /// <returns></returns>
        IHealthReport GetItemWithId(string id);

        /// <summary>
        /// Checks if a report exists in this health domain with the specified identifier.
        /// </summary>
        /// <param name="id">The id of the health report your looking for.</param>
        /// <returns>True if an item exists, otherwise false.</returns>
        bool HasItemWithId(string id);

        /// <summary>
        /// Adds or updates the specified health report
        /// </summary>
        /// <param name="report">The health report you wish to add or update.</param>
        bool SetHealthState(IHealthReport report);

        /// <summary>
        /// Removes the report with the given id from this domain.
        /// </summary>
        void RemoveHealthItem(string id);
    }
}
