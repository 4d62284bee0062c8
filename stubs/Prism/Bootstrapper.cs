// Stands in for Prism's bootstrappers (Prism.Bootstrapper, Prism.Unity.UnityBootstrapper and its service locator adapter).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonServiceLocator;
using Prism.Events;
using Prism.Modularity;
using Prism.Regions;
using Unity;
using Unity.Lifetime;

namespace Prism
{
    public abstract class Bootstrapper
    {
        protected IModuleCatalog ModuleCatalog { get; set; }

        protected DependencyObject Shell { get; set; }

        public abstract void Run();

        protected virtual IModuleCatalog CreateModuleCatalog() => new ModuleCatalog();

        protected virtual void ConfigureModuleCatalog() { }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell() { }

        protected abstract void InitializeModules();
    }
}

namespace Prism.Unity
{
    public abstract class UnityBootstrapper : Bootstrapper
    {
        public IUnityContainer Container { get; protected set; }

        public override void Run()
        {
            ModuleCatalog = CreateModuleCatalog();
            ConfigureModuleCatalog();
            Container = CreateContainer();
            ConfigureContainer();
            ServiceLocator.SetLocatorProvider(() => Container.Resolve<IServiceLocator>());
            Shell = CreateShell();
            if (Shell != null)
            {
                RegionManager.SetRegionManager(Shell, Container.Resolve<IRegionManager>());
                RegionManager.UpdateRegions();
                InitializeShell();
            }
            InitializeModules();
        }

        protected virtual IUnityContainer CreateContainer() => new UnityContainer();

        /// <summary>
        /// This stub registers only these five types. Prism's version also registers the module
        /// manager, the module initializer, the region adapter mappings and the region behavior
        /// factory.
        /// </summary>
        protected virtual void ConfigureContainer()
        {
            Container.RegisterInstance(ModuleCatalog);
            Container.RegisterType<IServiceLocator, UnityServiceLocatorAdapter>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IRegionViewRegistry, RegionViewRegistry>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IRegionManager, RegionManager>(new ContainerControlledLifetimeManager());
        }

        /// <summary>Modules that load when available are made by the container and initialized in catalog order.</summary>
        protected override void InitializeModules()
        {
            // This stub follows catalog order and ignores module dependencies. Prism's module
            // manager initializes a module's dependencies before the module itself.
            foreach (var moduleInfo in ModuleCatalog.Modules.Where(m => m.InitializationMode == InitializationMode.WhenAvailable))
            {
                var module = (IModule)Container.Resolve(Type.GetType(moduleInfo.ModuleType, true));
                module.Initialize();
            }
        }
    }

    public class UnityServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly IUnityContainer _container;

        public UnityServiceLocatorAdapter(IUnityContainer container)
        {
            _container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key) => _container.Resolve(serviceType, key);

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => _container.ResolveAll(serviceType);
    }
}
