using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Tests.Headsets
{
    /// <summary>
    /// What HeadsetService hands a headset plug-in in Initialize(this): here only a health
    /// service that keeps the last state of each item.
    /// </summary>
    internal sealed class RecordingHeadsetContext : IHeadsetIntegrationContext, IHealthService
    {
        /// <summary>
        /// Keyed by the report's ObjectId, so a later report for the same item replaces the earlier
        /// one.
        /// </summary>
        public readonly ConcurrentDictionary<string, HealthStatus> Health = new ConcurrentDictionary<string, HealthStatus>();

        public INotificationService NotificationService => null;
        public IHealthService HealthService => this;
        public IMediaDeviceManager MediaDeviceManager => null;
        public WPSPCallState GetCallState(string callId) => WPSPCallState.Unknown;

        public event EventHandler HealthStatusChanged;
        public IEnumerable<IHealthDomain> Domains => new IHealthDomain[0];
        public bool HasDomains => false;
        public void ClearDomain(string domainId) { }
        public void PreRegisterDomain(string domainId, string displayname) { }
        /// <summary>
        /// The domain and displayNotification are ignored. A report that is not a HealthReport
        /// makes the cast throw.
        /// </summary>
        public void SetHealthState(string domainId, IHealthReport report, bool displayNotification = false) => Health[report.ObjectId] = ((HealthReport)report).State;
        public void Dispose() { }
    }
}
