using HostStubs;
using Plugin.Component.SignalTower.Parts;
using Prism.Events;

namespace Plugin.Component.SignalTower.Tests;

/// <summary>Loads the plug-in into the host stand-in, over a copy of example/machine.json.</summary>
internal static class PluginHost
{
    public static string CopyMachineFile()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("signal-tower").FullName, "machine.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "machine.json"), file);
        return file;
    }

    public static SimulatedHost Load(string? machineFile = null, TextWriter? log = null)
    {
        var host = new SimulatedHost(machineFile ?? CopyMachineFile(), log ?? TextWriter.Null);
        var module = new SignalTowerModule();
        try
        {
            module.RegisterTypes(host.Container);
        }
        catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true)
        {
            // The settings view's navigation registration, the last step, needs WPF, which does not run here.
        }

        module.OnInitialized(host.Container);
        return host;
    }

    /// <summary>A started host whose tree holds one tower part at "Tower".</summary>
    public static async Task<(SimulatedHost Host, SignalTowerPart Tower)> StartWithTowerAsync(TextWriter? log = null)
    {
        SimulatedHost host = Load(log: log);
        SignalTowerPart tower = host.AddTower();
        await host.StartAsync();
        return (host, tower);
    }

    public static SignalTowerPart AddTower(this SimulatedHost host)
    {
        var tower = (SignalTowerPart)host.CreatePart("SignalTower", "Tower");
        host.SetParts(tower);
        return tower;
    }

    public static bool Lit(this SimulatedHost host, string slot) => host.Hardware.Outputs[$"Tower.{slot}"].Value;

    public static List<T> Collect<T>(this SimulatedHost host)
    {
        var received = new List<T>();
        host.Events.GetEvent<PubSubEvent<T>>().Subscribe(received.Add);
        return received;
    }
}
