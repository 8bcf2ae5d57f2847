/*
 * Registers the signal tower plugin's services with the Prism container and ties its settings page
 * into navigation. RegisterTypes fills a Microsoft ServiceCollection with the behavior options
 * provider, the part host, the settings service, the part type provider, the settings view model,
 * a workspace task definition and the runtime participant. It then copies that collection into the
 * Prism registry through Populate, and only after that registers the navigation view. Once the
 * module is initialized, OnInitialized registers this assembly's localization resources under the
 * "SignalTower" key.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.SignalTower.Parts;
using Plugin.Component.SignalTower.Providers;
using Plugin.Component.SignalTower.Services;
using Plugin.Component.SignalTower.ViewModels;
using Plugin.Component.SignalTower.Views;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Core.Abstractions;
using SDM.Equipment.Contracts.Objects;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;

namespace Plugin.Component.SignalTower
{
    [AutoRegister]
    public class SignalTowerModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var loc = containerProvider.Resolve<ILocalizationService>();
            loc.RegisterResourceProviders("SignalTower", typeof(SignalTowerModule).Assembly);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var services = new ServiceCollection();

            services.AddSingleton<SignalTowerBehaviorOptionsProvider>();
            // The concrete provider is registered first, then exposed under the
            // IParamOptionsProvider interface, so code asking for either type is served by the
            // same provider registration.
            services.AddSingletonAlias<IParamOptionsProvider, SignalTowerBehaviorOptionsProvider>();
            services.AddSingleton<SignalTowerPartHost>();
            services.AddSingleton<SignalTowerSettingsService>();
            services.AddSingleton<SignalTowerPartTypeProvider>();
            services.AddSingletonAlias<IPartTypeProvider, SignalTowerPartTypeProvider>();

            services.AddSingleton<SignalTowerSettingsViewModel>();

            // ConfigureManual has to run before Populate so that its registrations are already in
            // the collection when it is handed to Prism.
            ConfigureManual(services);

            containerRegistry.Populate(services);

            ConfigurePrism(containerRegistry);
        }

        private void ConfigureManual(IServiceCollection services)
        {
            // ViewId uses the same "Device.SignalTower" key that ConfigurePrism passes to
            // RegisterForNavigation, which is what links this workspace task to the settings view.
            services.AddSingleton(new WorkspaceTaskDefinition
            {
                TaskId = "Device.SignalTower",
                WorkspaceId = "Workspace.Device",
                ViewId = "Device.SignalTower",
                DefaultIntent = "Configure",
                TextKey = "Equipment.MaintenanceCategory.SignalTower",
                Icon = "SignalTower",
                Order = 90,
                ShowInWorkspaceTaskBar = true,
            });
            // ISignalTowerBuzzer is served by SignalTowerPartHost, the same host type that the
            // runtime participant and the settings view model take.
            services.AddSingletonAlias<ISignalTowerBuzzer, SignalTowerPartHost>();

            services.AddSingleton<SignalTowerRuntimeParticipant>();
            services.AddSingletonAlias<ISdmRuntimeParticipant, SignalTowerRuntimeParticipant>();
        }

        private void ConfigurePrism(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<SignalTowerSettingsView, SignalTowerSettingsViewModel>("Device.SignalTower");
        }
    }
}
