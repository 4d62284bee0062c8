/*
 * Groups health reports under one domain id and keeps an aggregate Status and HasError in step
 * with them. Reports are stored by their ObjectId in a dictionary that is guarded by a lock on
 * that dictionary. Every add, replace, remove or clear recomputes the aggregate from a snapshot of
 * the current reports. Readers get copies, so callers can enumerate Items while reports change.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Welnolin;
    using LanbeNo.Ui.Infrastructure;

    public class HealthDomain : LanbeNoDataObject, IHealthDomain
    {
        /// <summary>
        /// Keyed by each report's ObjectId, so the domain holds at most one report per id.
        /// </summary>
        private readonly Dictionary<string, IHealthReport> _items = new Dictionary<string, IHealthReport>();
        
        public HealthDomain(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            ObjectId = id;
            Status = HealthStatus.Unknown;
        }

        public bool IsEmpty
        {
            get
            {
                lock (_items)
                {
                    return !_items.Any();
                }
            }
        }

        public IEnumerable<IHealthReport> Items
        {
            get
            {
                lock (_items)
                {
                    // The values are copied under the lock, so later changes do not affect the
                    // returned sequence.
                    return _items.Values.ToArray();
                }
            }
        }

        public HealthStatus Status { get; private set; }
        public bool HasError { get; private set; }

        private void UpdateAgregateState()
        {
            IHealthReport[] fullList;
            lock (_items)
            {
                fullList = _items.Values.ToArray();
            }

            // With no reports, the aggregate stays Unknown.
            HealthStatus newState = HealthStatus.Unknown;

            if (fullList.Length == 1)
            {
                newState = fullList.FirstOrDefault()?.State ?? HealthStatus.Unknown;
            }
            else if (fullList.Length > 1)
            {
                // For several reports, the aggregate is the state with the largest underlying enum
                // value. A null report counts as zero, and zero is also the starting value, so a
                // list of only null reports gives the status whose value is zero.
                int highestStatus = 0;

                foreach (IHealthReport t in fullList)
                {
                    int itemStatus = (int?) t?.State ?? 0;
                    if (itemStatus > highestStatus)
                    {
                        highestStatus = itemStatus;
                    }
                }

                newState = (HealthStatus) highestStatus;
            }

            Status = newState;
            // An empty domain has no error even though its Status is Unknown. Otherwise, any
            // aggregate other than Ok or Information counts as an error.
            HasError = fullList.Length > 0 && newState != HealthStatus.Ok && newState != HealthStatus.Information;
        }

        public void ChangeTitle(string title)
        {
            Title = title;
        }

        /// <summary>
        /// Clear and RemoveHealthItem recompute Status and HasError from the remaining reports.
        /// </summary>
        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
            }

            UpdateAgregateState();
        }


        public void RemoveHealthItem(string id)
        {
            lock (_items)
            {
                _items.Remove(id);
            }

            UpdateAgregateState();
        }

        public IHealthReport GetItemWithId(string id)
        {
            lock (_items)
            {
                return _items.TryGetValue(id, out var report) ? report : null;
            }
        }

        public bool HasItemWithId(string id)
        {
            return GetItemWithId(id) != null;
        }

        /// <summary>
        /// Sets health state, returns true if item was replaced or added
        /// </summary>
        public bool SetHealthState(IHealthReport report)
        {
            bool changesMade = false;
            lock (_items)
            {
                if (_items.TryGetValue(report.ObjectId, out var existingReport))
                {
                    // A report that equals the stored one, as judged by its Equals, leaves both
                    // the domain and its aggregate unchanged.
                    if (existingReport.Equals(report))
                    {
                        return false;
                    }

                    _items[report.ObjectId] = report;
                    // UpdateAgregateState locks _items again; this works because a C# lock can be
                    // re-entered by the thread that already holds it.
                    UpdateAgregateState();
                    changesMade = true;
                }
                else
                {
                    _items[report.ObjectId] = report;
                    UpdateAgregateState();
                    changesMade = true;
                }
            }

            return changesMade;
        }

        public override string ToString()
        {
            return $@"'{ObjectId}' : '{Title}' : '{Status}'";
        }
    }
}
