// Stand-in for the host platform's machine configuration (SDM.Machine.Configuration,
// SDM.Equipment.Cfg), which no registry serves, with the host's JSON machine document.
// Only the members that the plug-in, the example and the tests call.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SDM.Equipment.Cfg;

namespace SDM.Equipment.Cfg
{
    public sealed class EquipmentOptions
    {
        public List<PortEntry> Ports { get; set; } = [];

        public IEnumerable<PortEntry> EnumeratePorts() => Ports;
    }

    public sealed class PortEntry
    {
        public string? Path { get; set; }

        public PortConfiguration Configuration { get; set; } = new();
    }

    public sealed class PortConfiguration
    {
        /// <summary>The hardware resource behind the port; null when none is configured.</summary>
        public string? Resource { get; set; }
    }
}

namespace SDM.Machine.Configuration
{
    /// <summary>A machine file's content: configuration sections of keys, and the equipment.</summary>
    public sealed class MachineDefinition
    {
        internal static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
        };

        internal MachineDefinition(JsonObject root) => Root = root;

        internal JsonObject Root { get; }

        public EquipmentOptions Equipment => Root["Equipment"]?.Deserialize<EquipmentOptions>(Json) ?? new EquipmentOptions();

        /// <summary>Reads a section's key; an absent key reads as a new <typeparamref name="T"/>.</summary>
        public T ReadConfiguration<T>(string section, string key) where T : new()
            => Root[section]?[key] is { } node ? node.Deserialize<T>(Json) ?? new T() : new T();

        public void WriteConfiguration<T>(string section, T value, string key)
        {
            if (Root[section] is not JsonObject sectionNode)
            {
                sectionNode = new JsonObject();
                Root[section] = sectionNode;
            }

            sectionNode[key] = JsonSerializer.SerializeToNode(value, Json);
        }

        internal MachineDefinition Copy() => new((JsonObject)Root.DeepClone());
    }

    public sealed record MachineDefinitionEdit(MachineDefinition Definition, MachineDefinition Baseline);

    /// <summary>The machine definition the equipment runs with.</summary>
    public interface IActiveMachineDefinition
    {
        MachineDefinition Capture();
    }

    /// <summary>The editable machine file.</summary>
    public interface IMachineDocument
    {
        MachineDefinitionEdit BeginEdit();

        /// <summary>Writes the edit and returns the new baseline.</summary>
        MachineDefinition Save(MachineDefinitionEdit edit);
    }

    /// <summary>
    /// The host's machine document over a JSON file, enums as their names. Capture gives the
    /// definition as it was at start; an edit reads the file as it is now.
    /// </summary>
    public sealed class JsonMachineDocument : IActiveMachineDefinition, IMachineDocument
    {
        private readonly string _path;
        private readonly MachineDefinition _active;

        public JsonMachineDocument(string path)
        {
            _path = path;
            _active = Load();
        }

        public MachineDefinition Capture() => _active.Copy();

        public MachineDefinitionEdit BeginEdit()
        {
            MachineDefinition baseline = Load();
            return new MachineDefinitionEdit(baseline.Copy(), baseline);
        }

        public MachineDefinition Save(MachineDefinitionEdit edit)
        {
            File.WriteAllText(_path, edit.Definition.Root.ToJsonString(MachineDefinition.Json));
            return edit.Definition.Copy();
        }

        private MachineDefinition Load()
            => new(JsonNode.Parse(File.ReadAllText(_path)) as JsonObject
                   ?? throw new InvalidDataException($"{_path} does not hold a JSON object."));
    }
}
