/*
 * Loads the signal tower module into a simulated host and checks that the registrations made while
 * loading are in its container, by resolving each one and comparing its type, key or name.
 */
using Plugin.Component.SignalTower.Parts;
using Plugin.Component.SignalTower.Services;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Navigation;

namespace Plugin.Component.SignalTower.Tests;

public class ModuleTests
{
    [Fact]
    public void Loading_the_module_registers_services_aliases_part_type_task_and_participant()
    {
        var container = PluginHost.Load().Container;

        // The part host and the buzzer interface resolve to one instance, so the buzzer alias
        // reaches the same part host and not a second object.
        Assert.Same(container.Resolve<SignalTowerPartHost>(), container.Resolve<ISignalTowerBuzzer>());
        Assert.Equal(typeof(SignalTowerPart), container.Resolve<IPartTypeProvider>().PartTypes.Single(t => t.Key == "SignalTower").Type);
        Assert.IsType<SignalTowerRuntimeParticipant>(container.Resolve<ISdmRuntimeParticipant>());
        Assert.Equal("SignalTowerBehavior", container.Resolve<IParamOptionsProvider>().Name);
        Assert.Equal("Device.SignalTower", container.Resolve<WorkspaceTaskDefinition>().ViewId);
    }
}
