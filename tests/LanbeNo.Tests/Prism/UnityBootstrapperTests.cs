using System.Collections.Generic;
using System.Windows;
using CommonServiceLocator;
using Prism.Events;
using Prism.Modularity;
using Prism.Regions;
using Prism.Unity;
using Unity;
using Xunit;

namespace LanbeNo.Tests.Prism
{
    public class UnityBootstrapperTests
    {
        static readonly List<string> Initialized = new List<string>();
        static IUnityContainer _moduleContainer;

        public class FirstModule : IModule
        {
            readonly IUnityContainer _container;

            public FirstModule(IUnityContainer container, IRegionManager regionManager, IEventAggregator eventAggregator)
            {
                _container = container;
            }

            public void Initialize()
            {
                _moduleContainer = _container;
                ServiceLocator.Current.GetInstance<IRegionViewRegistry>().RegisterViewWithRegion("HeaderRegion", typeof(object));
                Initialized.Add(nameof(FirstModule));
            }
        }

        public class SecondModule : IModule
        {
            public void Initialize() => Initialized.Add(nameof(SecondModule));
        }

        class TestBootstrapper : UnityBootstrapper
        {
            protected override DependencyObject CreateShell() => null;

            protected override void ConfigureModuleCatalog()
            {
                foreach (var type in new[] { typeof(SecondModule), typeof(FirstModule) })
                    ModuleCatalog.AddModule(new ModuleInfo { ModuleName = type.Name, ModuleType = type.AssemblyQualifiedName, InitializationMode = InitializationMode.WhenAvailable });
            }
        }

        [Fact]
        public void RunInitializesCatalogModulesInOrderWithItsContainer()
        {
            Initialized.Clear();
            var bootstrapper = new TestBootstrapper();

            bootstrapper.Run();

            Assert.Equal(new[] { nameof(SecondModule), nameof(FirstModule) }, Initialized);
            Assert.Same(bootstrapper.Container, _moduleContainer);
        }
    }
}
