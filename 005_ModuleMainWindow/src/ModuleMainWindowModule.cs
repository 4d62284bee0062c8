/*
 * Prism module that wires up the main window. Its constructor stores the Unity container in a
 * static property, and Initialize registers view and view-model types, resolves the client
 * service, builds the content view model and maps views to named regions. Types registered with
 * ContainerControlledLifetimeManager resolve to one shared instance per container; the others get
 * a new instance on each resolve. The static Client and Container properties let other classes,
 * such as FeedbackViewModel, reach these services without injection, and Client stays null until
 * Initialize has run.
 */
using CommonServiceLocator;
using Unity;
using Unity.Lifetime;
using Prism.Events;
using Prism.Modularity;
using Prism.Regions;
using LanbeNo.Ui.Infrastructure;
using ModuleMainWindow.Hotkeys;
using ModuleMainWindow.Overview;

namespace ModuleMainWindow
{
    public class ModuleMainWindowModule : IModule
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;


        public static IClientService Client { get; private set; }

        public static IUnityContainer Container { get; private set; }

        public ModuleMainWindowModule(IUnityContainer container, IRegionManager regionManager,
            IEventAggregator eventAggregator)
        {
            // Container is static, so constructing another module instance replaces the container
            // that every reader of this property sees.
            Container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
        }

        public void Initialize()
        {
            Container.RegisterType<LoginView, LoginView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ILoginViewModel, LoginViewModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IForgotPasswordView, ForgotPasswordView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IForgotPasswordViewModel, ForgotPasswordViewModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IWhatsNewView, WhatsNewView>();
            Container.RegisterType<IWhatsNewViewModel, WhatsNewViewModel>();
            Container.RegisterType<IChangePasswordView, ChangePasswordView>();
            Container.RegisterType<IChangePasswordViewModel, ChangePasswordViewModel>();
            Container.RegisterType<IHotkeyItemView, HotkeyItemView>();
            Container.RegisterType<IHotkeyItemViewModel, HotkeyItemViewModel>();
            Container.RegisterType<IHotkeyConfigurationViewModel, HotkeyConfigurationViewModel>();
            Container.RegisterType<IHeaderView, HeaderView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IHeaderViewModel, HeaderViewModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<INavigationView, NavigationView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<INavigationViewModel, NavigationViewModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IOverviewView, OverviewView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IOverviewViewModel, OverviewViewModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IDiversionContentView, DiversionContentView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IDiversionContentViewModel, DiversionContentViewModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IMainContentView, MainContentView>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IMainContentViewModel, MainContentViewModel>(new ContainerControlledLifetimeManager());

            // This client is resolved after the registrations above and is both published through
            // the static Client and passed to ContentViewModel, so both share one instance.
            IClientService client = Container.Resolve<IClientService>();
            Client = client;

            var contentViewModel = new ContentViewModel(Container, client);
            // Registering the ready-made instance makes every resolve of IContentViewModel return
            // this same object.
            Container.RegisterInstance<IContentViewModel>(contentViewModel);

            // Each view type is tied to a region name, and Prism creates the view when a region
            // with that name appears, so these strings must match the names given to the regions.
            var registry = ServiceLocator.Current.GetInstance<IRegionViewRegistry>();
            registry.RegisterViewWithRegion("HeaderRegion", typeof(HeaderView));
            registry.RegisterViewWithRegion("NavigationRegion", typeof(NavigationView));
            registry.RegisterViewWithRegion("MainContentRegion", typeof(MainContentView));
            registry.RegisterViewWithRegion("OverviewRegion", typeof(OverviewView));
            registry.RegisterViewWithRegion("ContentRegion", typeof(ContentView));
            registry.RegisterViewWithRegion("LoginRegion", typeof(LoginView));
            registry.RegisterViewWithRegion("ForgotPasswordRegion", typeof(ForgotPasswordView));
            registry.RegisterViewWithRegion("ChangePasswordRegion", typeof(ChangePasswordView));
        }
    }
}
