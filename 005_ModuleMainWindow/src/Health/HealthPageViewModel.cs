/*
 * Builds the health page from three groups shown in order. The first holds user details (name,
 * extension, organization), the second technical details (server list setting, session mode,
 * application version), and the third one entry per health domain. The client service drives it:
 * HealthStatusChanged reruns LoadDomains on the UI thread, a CurrentUser change rebinds the
 * watched user and refills both detail groups, and a SessionModeName change refreshes only that
 * line. Domain entries are kept by ObjectId, updated in place, added in priority order and dropped
 * when the service no longer lists them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Welnolin;
using Welnolin.Collections.Generic;
using ModuleMainWindow.Overview;
using Prism.Mvvm;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow.Health
{
    public sealed class HealthPageViewModel : ContentPageViewModel
    {
        #region Fields

        private HealthDomainsViewModel _userInfoItems;

        private OverviewTextItemViewModel _usernameViewModel;
        private OverviewTextItemViewModel _organizationViewModel;
        private OverviewTextItemViewModel _addressViewModel;

        private HealthDomainsViewModel _techInfoItems;

        private OverviewTextItemViewModel _serverAddressViewModel;
        private OverviewTextItemViewModel _sessionModeViewModel;
        private OverviewTextItemViewModel _appVersionViewModel;

        private HealthDomainsViewModel _healthDomainItems;

        private IUser _currentUser;
        #endregion


        #region Constructors

        public HealthPageViewModel(LogWriter log)
            : base(log)
        {
            var clientService = ModuleMainWindowModule.Client;

            // The constructor loads neither domains nor user data; those groups fill only when the
            // client raises HealthStatusChanged or a CurrentUser change.
            clientService.HealthService.HealthStatusChanged += HealthStatusServiceHealthStatusChanged;

            //
            // Header
            //
            _userInfoItems = new HealthDomainsViewModel();

            _usernameViewModel = new OverviewTextItemViewModel();
            _addressViewModel = new OverviewTextItemViewModel();
            _organizationViewModel = new OverviewTextItemViewModel();

            // Add order fixes display order: name, then extension, then organization.
            _userInfoItems.Items.Add(_usernameViewModel);
            _userInfoItems.Items.Add(_addressViewModel);
            _userInfoItems.Items.Add(_organizationViewModel);

            _techInfoItems = new HealthDomainsViewModel();

            _serverAddressViewModel = new OverviewTextItemViewModel();
            _sessionModeViewModel = new OverviewTextItemViewModel();
            _appVersionViewModel = new OverviewTextItemViewModel();

            _techInfoItems.Items.Add(_serverAddressViewModel);
            _techInfoItems.Items.Add(_sessionModeViewModel);
            _techInfoItems.Items.Add(_appVersionViewModel);

            //
            // Content
            //
            _healthDomainItems = new HealthDomainsViewModel();

            //
            // Generate View model Items
            //
            Items.Add(_userInfoItems);
            Items.Add(_techInfoItems);
            Items.Add(_healthDomainItems);

            clientService.PropertyChanged += OnClientService_PropertyChanged;
        }

        #endregion

        public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();

        #region Helper Methods

        [DebuggerStepThrough]
        private void HealthStatusServiceHealthStatusChanged(object sender, EventArgs e) => RunOnUiThread(LoadDomains, "HealthStatusServiceHealthStatusChanged");

        private void LoadDomains()
        {
            // Mark-and-sweep: every entry starts stale, entries the service still reports are
            // unmarked, and whatever is still stale is removed at the end.
            foreach (var item in _healthDomainItems.Items)
            {
                item.IsStale = true;
            }

            foreach (var domain in ModuleMainWindowModule.Client.HealthService.Domains)
            {
                // Domains match case-insensitively here, whereas HealthDomainViewModel matches its
                // reports by exact ObjectId.
                var item = _healthDomainItems.Items.FirstOrDefault(d => string.Equals(domain.ObjectId, d.ObjectId, StringComparison.InvariantCultureIgnoreCase));
                if (item == null)
                {
                    item = new HealthDomainViewModel(domain);

                    _healthDomainItems.Items.Add(item);
                    // Re-sorting after each insert keeps the list ordered by SortDomains as
                    // domains appear one by one; existing entries keep their position.
                    _healthDomainItems.Items.Sort(SortDomains);
                }
                else
                {
                    //Update item
                    item.SetModified(true);
                    // Clearing IsStale keeps an entry the service still reports out of the sweep
                    // below.
                    item.IsStale = false;
                }
            }

            // Stale entries are removed while looping over a snapshot array, because removing from
            // the collection while enumerating it would throw.
            var deleteList = _healthDomainItems.Items.ToArray();
            foreach (var item in deleteList)
            {
                if (item.IsStale)
                {
                    _healthDomainItems.Items.Remove(item);
                }
            }
        }

        private static int SortDomains(OverviewItemViewModelBase x, OverviewItemViewModelBase y)
        {
            // Ascending priority: SoftphoneStatus (0) first, then AudioDevices (1),
            // ContactIntegrationsId (2), and any other id (3) last. Every entry must be a
            // HealthDomainViewModel or the casts throw.
            int GetPriority(HealthDomainViewModel targetDomain)
            {
                switch (targetDomain.ObjectId)
                {
                    case "SoftphoneStatus":
                        return 0;

                    case "AudioDevices":
                        return 1;

                    case "ContactIntegrationsId":
                        return 2;
                    default:
                        return 3;
                }
            }

            var xDomain = (HealthDomainViewModel)x;
            var yDomain = (HealthDomainViewModel)y;

            var xPrio = GetPriority(xDomain);
            var yPrio = GetPriority(yDomain);

            // Unlike GetSortOrder in HealthDomainViewModel, the lower number wins: priorities 0
            // and 1 give -1, putting SoftphoneStatus ahead of AudioDevices.
            if (xPrio < yPrio)
            {
                return -1;
            }

            return (xPrio == yPrio)
                ? 0
                : +1;
        }

        private void OnClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            // Only the current user and the session mode name are handled; other client property
            // changes are ignored.
            switch (e.PropertyName)
            {
                case nameof(IClientService.CurrentUser):
                    LoadUser(ModuleMainWindowModule.Client.CurrentUser);
                    break;
                case nameof(IClientService.SessionModeName):
                    LoadSessionMode();
                    break;
            }
        }

        private void LoadUser(IUser newUser)
        {
            var currentUser = _currentUser;
            // Reference comparison: reloading the same user does nothing. The handler moves from
            // the old user to the new one, so only the current user drives updates.
            if (currentUser != newUser)
            {
                if (currentUser != null)
                {
                    currentUser.PropertyChanged -= OnUser_PropertyChanged;
                }

                _currentUser = newUser;
                // A null user clears the subscription but leaves every line showing the previous
                // user's values.
                if (newUser != null)
                {
                    newUser.PropertyChanged += OnUser_PropertyChanged;

                    LoadDisplayname(newUser.Title);
                    LoadOrganization(newUser.OrganizationName);
                    LoadAddress(newUser.Extension);

                    // The technical lines are refreshed on each user switch too, since nothing
                    // else here loads the server address or version.
                    LoadServerAddress();
                    LoadSessionMode();
                    LoadAppVersion();
                }
            }
        }

        private void OnUser_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            var user = _currentUser;
            if (user == null)
            {
                return;
            }

            // Only title changes are followed; organization or extension changes show up only when
            // a different user is loaded.
            switch (e.PropertyName)
            {
                case nameof(IContentItem.Title):
                    LoadDisplayname(user.Title);
                    break;
            }
        }

        private void LoadDisplayname(string displayname)
        {
            // Blank values are skipped, so a line keeps its last text rather than going empty;
            // LoadOrganization and LoadAddress do the same.
            if (!string.IsNullOrWhiteSpace(displayname))
            {
                _usernameViewModel.Title = displayname;
            }
        }

        private void LoadAddress(string address)
        {
            if (!string.IsNullOrWhiteSpace(address))
            {
                _addressViewModel.Title = address;
            }
        }

        private void LoadServerAddress()
        {
            // Shows the raw ServerList setting from the Authentication section, with an empty
            // string passed as the default.
            var setting = LanbeNoSettings.GetSetting("Authentication", "ServerList", "");
            _serverAddressViewModel.Title = setting;

        }

        private void LoadSessionMode()
        {
            // Unlike the user fields, this is written even when blank or null.
            var currentSessionMode = ModuleMainWindowModule.Client.SessionModeName;
            _sessionModeViewModel.Title = currentSessionMode;
        }

        private void LoadOrganization(string organization)
        {
            if (!string.IsNullOrWhiteSpace(organization))
            {
                _organizationViewModel.Title = organization;
            }
        }

        private void LoadAppVersion() => _appVersionViewModel.Title = ModuleMainWindowModule.Client.ApplicationVersion.ToString();

        #endregion
    }
}
