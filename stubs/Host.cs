// Stand-in for the host program that loads the plug-in: its services over one container, its
// device part tree with settable equipment state, and simulated hardware for the parts it creates.
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Equipment.Contracts.Objects;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;
using SDM.UI.Foundation.Localization;

namespace HostStubs
{
    public sealed class SimulatedHost
    {
        public SimulatedHost(string machineFile, TextWriter? log = null)
        {
            Machine = new JsonMachineDocument(machineFile);
            Log = new ConsoleLogService(log);
            Alarms = new AlarmSystem(Events);
            PartTree.Equipment = new EquipmentInstance();
            Loc.Current = Localization;
            Container.Services
                .AddSingleton<IEventAggregator>(Events)
                .AddSingleton<ILogService>(Log)
                .AddSingleton<IAlarmSystem>(Alarms)
                .AddSingleton<IDevicePartTree>(PartTree)
                .AddSingleton<IActiveMachineDefinition>(Machine)
                .AddSingleton<IMachineDocument>(Machine)
                .AddSingleton<ILocalizationService>(Localization);
        }

        public ServiceCollectionContainer Container { get; } = new();
        public EventAggregator Events { get; } = new();
        public ConsoleLogService Log { get; }
        public AlarmSystem Alarms { get; }
        public DevicePartTree PartTree { get; } = new();
        public JsonMachineDocument Machine { get; }
        public SimulatedHardware Hardware { get; } = new();
        public LocalizationService Localization { get; } = new();

        /// <summary>
        /// Creates a part of a plug-in's declared type, each output slot bound to the port
        /// "path.slot" where the machine file lists that port.
        /// </summary>
        public PartBase CreatePart(string typeKey, string path)
        {
            PartTypeDescriptor descriptor = Container.Resolve<IEnumerable<IPartTypeProvider>>()
                .SelectMany(provider => provider.PartTypes)
                .First(type => type.Key == typeKey);
            HashSet<string?> listed = Machine.Capture().Equipment.EnumeratePorts().Select(port => port.Path).ToHashSet();
            Dictionary<string, string> slotPorts = descriptor.Type.GetProperties()
                .Where(property => property.PropertyType == typeof(IDigitalOutput) && listed.Contains($"{path}.{property.Name}"))
                .ToDictionary(property => property.Name, property => $"{path}.{property.Name}");
            var part = (PartBase)Activator.CreateInstance(descriptor.Type)!;
            part.Initialize(path, path, Hardware, slotPorts);
            return part;
        }

        /// <summary>Builds the part tree anew from the given parts (none: an empty tree).</summary>
        public void SetParts(params PartBase[] parts) => PartTree.Tree = new PartTree(parts);

        public void SetState(EquipmentState state)
        {
            PartTree.Current.StateMachine.CurrentState = state;
            Events.GetEvent<PubSubEvent<EqpStateChangedEvent>>().Publish(new EqpStateChangedEvent(state));
        }

        public async Task StartAsync()
        {
            IEnumerable<ISdmRuntimeParticipant> participants = Container.Resolve<IEnumerable<ISdmRuntimeParticipant>>();
            foreach (ISdmRuntimeParticipant participant in participants)
                await participant.InitializeAsync(CancellationToken.None);
            foreach (ISdmRuntimeParticipant participant in participants)
                await participant.StartAsync(CancellationToken.None);
            foreach (ISdmRuntimeParticipant participant in participants)
                await participant.OnApplicationReadyAsync(CancellationToken.None);
        }

        public async Task StopAsync()
        {
            foreach (ISdmRuntimeParticipant participant in Container.Resolve<IEnumerable<ISdmRuntimeParticipant>>())
                await participant.StopAsync(CancellationToken.None);
        }
    }
}
