using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The web service phone numbers are looked up in: the address stored in the setting
    /// Content/ExternalPhoneNumberLookupProvider ({NUMBER} marks where the number goes). Searching
    /// is enabled while there is one.
    /// </summary>
    public sealed class ExternalWebServiceProvider : IExternalWebServiceProvider
    {
        private const string SettingsKey = "Content";
        private const string SettingsName = "ExternalPhoneNumberLookupProvider";

        private readonly List<IExternalWebService> _services = new List<IExternalWebService>();
        private IExternalWebService _activeService;

        public event PropertyChangedEventHandler PropertyChanged;

        public ExternalWebServiceProvider()
        {
            Reload();
        }

        public IEnumerable<IExternalWebService> Services
        {
            get
            {
                lock (_services)
                    return _services.ToArray();
            }
        }

        public IExternalWebService ActiveService => _activeService;

        public bool IsEnabled => _activeService != null;

        public void Reload()
        {
            var address = LanbeNoSettings.GetSetting<string>(SettingsKey, SettingsName);
            IExternalWebService service = null;
            // A missing address or one that is not an absolute URI leaves service null, which
            // disables searching. A known address reuses the listed instance, so a reload with an
            // unchanged setting raises no notification.
            if (Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri))
                service = Services.FirstOrDefault(s => s.Address == uri) ?? new ExternalWebService(uri.Host.Length > 0 ? uri.Host : uri.ToString(), uri);
            // The address was just read from the setting, so it is not written back.
            SetServiceToUse(service, false);
        }

        public void SetServiceToUse(IExternalWebService service, bool persistChange)
        {
            if (service != null)
            {
                lock (_services)
                {
                    if (!_services.Any(s => s.Address == service.Address))
                        _services.Add(service);
                }
            }

            if (persistChange)
            {
                if (service != null)
                    LanbeNoSettings.SaveSetting(SettingsKey, SettingsName, service.Address.ToString());
                else
                    LanbeNoSettings.DeleteSetting(SettingsKey, SettingsName);
            }

            // The service is still listed and persisted above; only a different instance changes
            // ActiveService and raises the notifications.
            if (ReferenceEquals(_activeService, service))
                return;
            _activeService = service;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveService)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }

        public IExternalWebService GetServiceToUse() => _activeService;
    }
}
