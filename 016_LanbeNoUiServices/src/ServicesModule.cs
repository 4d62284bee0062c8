using System.Linq.Expressions;
using System.Windows;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Prism.Modularity;
using Prism.Events;
using Unity;
using Unity.Lifetime;
using LanbeNo.Ui.Services.Outlook;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Prism module that fills the Unity container with the UI services and then announces that it
    /// is ready. Initialize registers each service interface as a container-wide singleton. It then
    /// resolves the monitor service and contacts provider and builds the client service by hand
    /// from them and the event aggregator. That client service is registered as an instance, and a
    /// ModuleInitializedEvent is published last, so every registration exists before subscribers
    /// hear of it.
    /// </summary>
    public class ServicesModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IEventAggregator _eventAggregator;

        public ServicesModule(IUnityContainer container, IEventAggregator eventAggregator)
        {
            // store the container for later use
            _container = container;
            // The aggregator is needed both to build the client service and to publish the
            // initialized event.
            _eventAggregator = eventAggregator;
        }

        public void Initialize()
        {
            // register services with container
            _container.RegisterType<IHealthService, HealthService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IContentService, ContentService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<INotificationService, NotificationService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IHotkeyService, HotkeyService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IMonitorService, MonitorService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IUserDataService, UserDataService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IVoicemailService, VoicemailService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ICallRecordingService, CallRecordingService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IGroupService, GroupService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IRouteService, RouteService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IActivityService, ActivityService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IActivityButtonService, ActivityButtonService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IBuddyService, BuddyService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ICallHistoryService, CallHistoryService<IUser>>(new ContainerControlledLifetimeManager());
            _container.RegisterType<Infrastructure.Contacts.IContactsProvider, Outlook.OutlookContacts>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ITaskbarService, TaskbarService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IRemoteMediaPlayerService, RemoteMediaPlayerService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ILanbeNoSettings, LanbeNoSettings>(new ContainerControlledLifetimeManager());

            // Resolving must follow the registrations above, because resolving an interface with
            // no mapping fails. This also creates the single monitor instance that every later
            // resolve will share.
            var monitorService = _container.Resolve<IMonitorService>();
            var contactsProvider = _container.Resolve<Infrastructure.Contacts.IContactsProvider>();
            // ClientService is built directly rather than registered by type, so it gets exactly
            // these singleton dependencies.
            var clientService = new ClientService(_eventAggregator, monitorService, contactsProvider);

            _container.RegisterInstance<IClientService>(clientService);
            // Publishing comes last, so listeners can already resolve IClientService and every
            // other service registered above.
            _eventAggregator.GetEvent<ModuleInitializedEvent>().Publish(new ModuleInitializedEvent(nameof(ServicesModule)));
        }
    }
}
