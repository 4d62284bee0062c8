/*
 * Starts the Prism application on a Unity container and shows the Shell window as the
 * application's main window. It also registers the services and main-window modules and, once
 * modules are loaded, gives the Shell to the client service's hotkey service. Prism's bootstrapper
 * calls these overrides during its run: catalog configuration first, then shell creation and
 * initialization, then module initialization.
 */
using System.Windows;
using ModuleMainWindow;
using Unity;
using Prism.Modularity;
using Prism.Unity;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;

namespace LanbeNo.Ui
{
    public class Bootstrapper : UnityBootstrapper
    {
        protected override DependencyObject CreateShell()
        {
            // The registration comes before resolving Shell, so any IShellViewModel dependency of
            // the Shell resolves to ShellViewModel.
            this.Container.RegisterType<IShellViewModel, ShellViewModel>();
            return this.Container.Resolve<Shell>();
        }

        protected override void InitializeShell()
        {
            base.InitializeShell();
            var currentApplication = Application.Current;
            // A null Shell casts to null, and the check below then skips showing it.
            currentApplication.MainWindow = (Window)this.Shell;
            if (currentApplication.MainWindow != null)
            {
                currentApplication.MainWindow.Show();
            }
        }

        /// <summary>
        /// The client service exists once the modules are loaded; its hotkey service then takes
        /// the Shell's key presses.
        /// </summary>
        protected override void InitializeModules()
        {
            base.InitializeModules();
            var hotkeyService = this.Container.Resolve<IClientService>().HotkeyService;
            // The Shell is only assigned when the service supplies a hotkey service; otherwise no
            // window receives hotkeys.
            if (hotkeyService != null)
                hotkeyService.Window = (Window)this.Shell;
        }

        protected override void ConfigureModuleCatalog()
        {
            // Both modules use WhenAvailable, so the module manager initializes them at startup
            // rather than on demand.
            var servicesModuleType = typeof(LanbeNo.Ui.Services.ServicesModule);
            this.ModuleCatalog.AddModule(new ModuleInfo()
            {
                ModuleName = servicesModuleType.Name,
                ModuleType = servicesModuleType.AssemblyQualifiedName,
                InitializationMode = InitializationMode.WhenAvailable
            }); var moduleMainWindowModuleType = typeof(ModuleMainWindow.ModuleMainWindowModule);
            this.ModuleCatalog.AddModule(new ModuleInfo()
            {
                ModuleName = moduleMainWindowModuleType.Name,
                ModuleType = moduleMainWindowModuleType.AssemblyQualifiedName,
                InitializationMode = InitializationMode.WhenAvailable
            });
        }
    }
}
