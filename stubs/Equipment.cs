// Stand-in for the host platform's equipment model (SDM.Equipment.*, SDM.Motion.Abstractions),
// which no registry serves, with the host's device part tree and simulated digital outputs.
// Only the members that the plug-in, the example and the tests call.
using System.IO;
using SDM.Core.Models;
using SDM.Equipment.Contracts.Objects;
using SDM.Equipment.States;
using SDM.Motion.Abstractions;

namespace SDM.Equipment.States
{
    public enum EquipmentState
    {
        NotInitialized,
        Offline,
        Initializing,
        Idle,
        Running,
        Paused,
        AwaitingReset,
        Resetting,
    }
}

namespace SDM.Equipment.Events
{
    public sealed record EqpStateChangedEvent(EquipmentState State);

    public sealed record EqpTopologyRebuiltEvent;

    /// <summary>Lamp indicators: 0 off, 1 solid, 2 slow blink, 3 fast blink.</summary>
    public sealed record SignalTowerStateEvent(
        int Red,
        int Yellow,
        int Green,
        int Blue,
        string StateText,
        bool RedResourceConfigured,
        bool YellowResourceConfigured,
        bool GreenResourceConfigured,
        bool BlueResourceConfigured);
}

namespace SDM.Motion.Abstractions
{
    public interface IDigitalOutput
    {
        void Set(bool value);
    }
}

namespace SDM.Equipment.Contracts.Objects
{
    /// <summary>The hardware that a part's slots are bound to.</summary>
    public interface IPartHardware
    {
        IDigitalOutput GetDigitalOutput(string portKey);
    }

    /// <summary>The host's simulated hardware: one output a port key, each keeping its value.</summary>
    public sealed class SimulatedHardware : IPartHardware
    {
        private readonly Dictionary<string, SimulatedDigitalOutput> _outputs = new();

        /// <summary>Raised with the port key and the new value whenever an output changes.</summary>
        public event Action<string, bool>? OutputChanged;

        public IReadOnlyDictionary<string, SimulatedDigitalOutput> Outputs => _outputs;

        public IDigitalOutput GetDigitalOutput(string portKey)
        {
            if (!_outputs.TryGetValue(portKey, out SimulatedDigitalOutput? output))
            {
                output = new SimulatedDigitalOutput(value => OutputChanged?.Invoke(portKey, value));
                _outputs.Add(portKey, output);
            }

            return output;
        }
    }

    public sealed class SimulatedDigitalOutput(Action<bool> changed) : IDigitalOutput
    {
        public bool Value { get; private set; }

        /// <summary>While set, every write fails with this message, as a lost connection would.</summary>
        public string? Fault { get; set; }

        public void Set(bool value)
        {
            if (Fault is not null)
                throw new IOException(Fault);

            if (Value == value)
                return;

            Value = value;
            changed(value);
        }
    }
}

namespace SDM.Equipment.Capabilities
{
    public interface IEquipmentCapability
    {
        string Reference { get; }
    }

    public interface ISignalTower : IEquipmentCapability
    {
        Task<EqpCommandResult> TakeOverAsync(string behaviorId, CancellationToken cancellationToken = default);

        Task<EqpCommandResult> ReleaseAsync(CancellationToken cancellationToken = default);

        void NotifyCurrentState();
    }

    public interface ISignalTowerBuzzer
    {
        bool IsRinging { get; }

        bool IsMuted { get; }

        bool CanMute { get; }

        event Action? StateChanged;

        bool Mute();
    }
}

namespace SDM.Equipment.Parts
{
    /// <summary>Marks a slot that may stay unbound.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionalSlotAttribute : Attribute
    {
    }

    public abstract class PartBase
    {
        private IReadOnlyDictionary<string, string> _ports = new Dictionary<string, string>();
        private IPartHardware? _hardware;

        public string Path { get; private set; } = string.Empty;

        public string DisplayName { get; private set; } = string.Empty;

        public string Reference => Path;

        protected IPartHardware Hardware => _hardware ?? throw new InvalidOperationException($"Part {Path} is not initialised.");

        /// <summary>Called by the host: binds the part to its path, hardware and slot ports.</summary>
        public void Initialize(string path, string displayName, IPartHardware hardware, IReadOnlyDictionary<string, string> slotPorts)
        {
            Path = path;
            DisplayName = displayName;
            _hardware = hardware;
            _ports = slotPorts;
            OnInitialize();
        }

        protected virtual void OnInitialize()
        {
        }

        protected string GetPortKey(string slot)
            => GetOptionalPortKey(slot) ?? throw new InvalidOperationException($"Slot {slot} of part {Path} is not bound to a port.");

        protected string? GetOptionalPortKey(string slot) => _ports.GetValueOrDefault(slot);

        /// <summary>Runs a command; an exception becomes a Failed result with the given code.</summary>
        protected async Task<EqpCommandResult> RunCommandAsync(
            string failureCode,
            CancellationToken cancellationToken,
            Func<CancellationToken, ValueTask<EqpCommandResult>> action)
        {
            try
            {
                return await action(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return EqpCommandResult.Failed(Reference, failureCode, ex.Message);
            }
        }
    }

    public sealed record PartTypeDescriptor(string Key, Type Type, string Description);

    /// <summary>Tells the host which part types a plug-in brings, by declaration key.</summary>
    public interface IPartTypeProvider
    {
        IReadOnlyList<PartTypeDescriptor> PartTypes { get; }
    }

    public sealed class EquipmentStateMachine
    {
        public EquipmentState CurrentState { get; set; }
    }

    public sealed class EquipmentInstance
    {
        public EquipmentStateMachine StateMachine { get; } = new();
    }

    public sealed class PartTree(IEnumerable<PartBase> parts)
    {
        public IEnumerable<T> PartsOfType<T>() => parts.OfType<T>();
    }

    public interface IDevicePartTree
    {
        /// <summary>Throws InvalidOperationException when there is no equipment.</summary>
        EquipmentInstance Current { get; }

        /// <summary>Null until the tree is built.</summary>
        PartTree? Tree { get; }
    }

    /// <summary>The host's device part tree, with its equipment and tree set by the host.</summary>
    public sealed class DevicePartTree : IDevicePartTree
    {
        public EquipmentInstance? Equipment { get; set; }

        public EquipmentInstance Current => Equipment ?? throw new InvalidOperationException("No equipment is loaded.");

        public PartTree? Tree { get; set; }
    }
}
