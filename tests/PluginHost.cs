using HostStubs;

namespace Plugin.Component.SignalTower.Tests;

/// <summary>Loads the plug-in into the host stand-in, over a copy of example/machine.json.</summary>
internal static class PluginHost
{
    public static SimulatedHost Load(TextWriter? log = null)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("signal-tower").FullName, "machine.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "machine.json"), file);
        var host = new SimulatedHost(file, log ?? TextWriter.Null);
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
}
