using System;
using System.Collections.Generic;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Holds the health domains by id; a domain is listed once it holds a report, and every change
    /// of a report or a domain raises HealthStatusChanged.
    /// </summary>
    public sealed class HealthService : IHealthService
    {
        private readonly Dictionary<string, HealthDomain> _domains = new Dictionary<string, HealthDomain>();
        private readonly INotificationService _notificationService;
        private readonly LogWriter _log;

        public event EventHandler HealthStatusChanged;

        public HealthService(INotificationService notificationService = null)
        {
            _notificationService = notificationService;
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Health)[nameof(HealthService)];
        }

        public IEnumerable<IHealthDomain> Domains
        {
            get
            {
                lock (_domains)
                {
                    // Domains that are only pre-registered or cleared stay hidden until they hold
                    // a report.
                    return _domains.Values.Where(d => !d.IsEmpty).ToArray();
                }
            }
        }

        public bool HasDomains => Domains.Any();

        public void ClearDomain(string domainId)
        {
            HealthDomain domain;
            lock (_domains)
            {
                // An unknown id does nothing and raises no event.
                if (!_domains.TryGetValue(domainId, out domain))
                    return;
            }

            // Cleared outside the lock; the domain then drops out of Domains.
            domain.Clear();
            HealthStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void PreRegisterDomain(string domainId, string displayname)
        {
            // The domain gets its title now but is listed only once it holds a report.
            GetOrCreateDomain(domainId).ChangeTitle(displayname);
        }

        public void SetHealthState(string domainId, IHealthReport report, bool displayNotification = false)
        {
            if (report == null)
                throw new ArgumentNullException(nameof(report));

            // False means the report changed nothing, so there is no log, notification or event.
            if (!GetOrCreateDomain(domainId).SetHealthState(report))
                return;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"SetHealthState({domainId}): '{report.ObjectId}' is {report.State}");

            if (displayNotification && _notificationService != null)
            {
                // Trim drops the space left by an empty subtitle: "Offline" and "" give "Offline".
                var message = $"{report.Title} {report.Subtitle}".Trim();
                switch (report.State)
                {
                    case HealthStatus.Error:
                    case HealthStatus.Critical:
                        _notificationService.Error(message);
                        break;
                    case HealthStatus.Warning:
                        _notificationService.Warn(message);
                        break;
                    // Any state other than Error, Critical or Warning is shown as information.
                    default:
                        _notificationService.Info(message);
                        break;
                }
            }

            HealthStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private HealthDomain GetOrCreateDomain(string domainId)
        {
            lock (_domains)
            {
                if (!_domains.TryGetValue(domainId, out var domain))
                {
                    domain = new HealthDomain(domainId);
                    // The title is the id until PreRegisterDomain gives it a display name.
                    domain.ChangeTitle(domainId);
                    _domains.Add(domainId, domain);
                }
                return domain;
            }
        }

        public void Dispose()
        {
            HealthStatusChanged = null;
            lock (_domains)
            {
                _domains.Clear();
            }
        }
    }
}
