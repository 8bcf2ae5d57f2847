// Does the host's part for the signal tower plug-in with the stand-ins from stubs/, then runs the
// commands read from standard input, one a line (see README.md).
using HostStubs;
using Plugin.Component.SignalTower;
using Plugin.Component.SignalTower.ViewModels;
using Prism.Events;
using SDM.Core.Enums;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Flow.Abstractions.Metadata;
using SDM.UI.Foundation.Mvvm;

// The first argument names the machine file, else machine.json beside the executable; the host's
// document reads it while it is being constructed.
string machineFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "machine.json");
var host = new SimulatedHost(machineFile);
var module = new SignalTowerModule();
try
{
    // Only a failure to load the WPF assembly is caught, and start-up goes on without the settings
    // view; any other missing file still ends the program.
    module.RegisterTypes(host.Container);
}
catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true)
{
    Console.WriteLine("The settings view was not registered for navigation: WPF does not run on this machine.");
}

// Runs after RegisterTypes, so the registrations it resolves already exist.
module.OnInitialized(host.Container);

// Subscribed before the parts are built and started, so writes and events during start-up are
// printed too; an output reports only a change of value, not every write.
host.Hardware.OutputChanged += (port, value) => Console.WriteLine($"DO {port} = {(value ? "on" : "off")}");
host.Events.GetEvent<PubSubEvent<SignalTowerStateEvent>>().Subscribe(e =>
    Console.WriteLine($"Tower: {e.StateText}  red {e.Red} yellow {e.Yellow} green {e.Green} blue {e.Blue}"));
host.Events.GetEvent<PubSubEvent<ToastMessage>>().Subscribe(toast => Console.WriteLine($"Toast: {toast.Text}"));

// CreatePart binds only the slots whose ports the machine file lists; the tree is set before
// StartAsync initialises and starts the runtime participants.
PartBase? tower = host.CreatePart("SignalTower", "Tower");
host.SetParts(tower);
await host.StartAsync();

var buzzer = host.Container.Resolve<ISignalTowerBuzzer>();
var page = host.Container.Resolve<SignalTowerSettingsViewModel>();
// Single throws when no provider, or more than one, has this name.
var behaviors = host.Container.Resolve<IEnumerable<IParamOptionsProvider>>().Single(p => p.Name == "SignalTowerBehavior");

// Reads until standard input ends or a quit line.
while (Console.ReadLine() is { } line)
{
    // Empty entries are dropped, so extra spaces do not shift the words: "  mode 2  Buzzer x"
    // gives mode, 2, Buzzer and x.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;

    // Turns the 1-based row number in words[index] into a list index: "delete 1" picks the first
    // row. A missing or bad number fails and is reported by the catch below.
    SignalStateBehaviorItemViewModel Row(int index) => page.SignalStateBehaviors[int.Parse(words[index]) - 1];
    try
    {
        switch (words[0])
        {
            case "state":
                host.SetState(Enum.Parse<EquipmentState>(words[1], ignoreCase: true));
                break;
            case "alarm":
                host.Alarms.Raise(Enum.Parse<AlarmLevel>(words[1], ignoreCase: true));
                break;
            case "clear":
                host.Alarms.Clear();
                break;
            // The guard covers both commands and comes before their own cases, because the first
            // matching case wins; it also holds after "remove", when tower is null.
            case "takeover" or "release" when tower is not ISignalTower:
                Console.WriteLine("No tower part in the tree.");
                break;
            case "takeover":
                Console.WriteLine(await ((ISignalTower)tower).TakeOverAsync(words[1]));
                break;
            case "release":
                Console.WriteLine(await ((ISignalTower)tower).ReleaseAsync());
                break;
            case "options":
                foreach (ParamOptionInfo option in behaviors.Provide(new ParamOptionsQuery()))
                    Console.WriteLine($"{option.Value}  {option.Label}  ({option.Description})");
                break;
            case "mute":
                Console.WriteLine($"Mute: {buzzer.Mute()} (ringing {buzzer.IsRinging}, muted {buzzer.IsMuted})");
                break;
            case "rebuild" or "swap" or "remove":
                // "remove" leaves the tree empty, and the other two put a new tower instance in
                // it. "swap" then republishes the current state, while "rebuild" and "remove"
                // publish the topology rebuilt event.
                tower = words[0] == "remove" ? null : host.CreatePart("SignalTower", "Tower");
                host.SetParts(tower is null ? [] : [tower]);
                if (words[0] == "swap")
                    host.SetState(host.PartTree.Current.StateMachine.CurrentState);
                else
                    host.Events.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>().Publish(new EqpTopologyRebuiltEvent());
                break;
            case "wait":
                await Task.Delay(int.Parse(words[1]));
                break;
            case "page":
                page.ReloadCommand.Execute(null);
                for (int i = 0; i < page.SignalStateBehaviors.Count; i++)
                {
                    SignalStateBehaviorItemViewModel row = page.SignalStateBehaviors[i];
                    // Rows are numbered from 1, the same numbering that Row reads back.
                    Console.WriteLine($"{i + 1,2} {row.DisplayName} [{row.Id}] red {row.Red}, yellow {row.Yellow}, green {row.Green}, blue {row.Blue}, buzzer {row.Buzzer}");
                }

                Console.WriteLine($"Slow blink {page.SlowBlinkIntervalText} ms, fast blink {page.FastBlinkIntervalText} ms");
                break;
            case "mode":
                // words[2] must match a property name case-sensitively; words[3] is parsed,
                // ignoring case, as that property's enum type.
                var property = typeof(SignalStateBehaviorItemViewModel).GetProperty(words[2])
                    ?? throw new ArgumentException($"No lamp or buzzer named {words[2]}.");
                property.SetValue(Row(1), Enum.Parse(property.PropertyType, words[3], ignoreCase: true));
                break;
            case "interval":
                page.SlowBlinkIntervalText = words[1];
                page.FastBlinkIntervalText = words[2];
                break;
            case "add":
                // Everything after "add" becomes the name, spaces and all: "add Door open" gives "
                // Door open".
                page.NewBehaviorName = line.Trim()[3..];
                if (page.AddCustomBehaviorCommand.CanExecute(null))
                    page.AddCustomBehaviorCommand.Execute(null);
                break;
            case "delete":
                Row(1).DeleteCommand.Execute(null);
                break;
            case "test":
                Row(1).TestCommand.Execute(null);
                break;
            case "save":
                page.SaveCommand.Execute(null);
                break;
            default:
                Console.WriteLine($"Unknown command: {words[0]}");
                break;
        }
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException)
    {
        // Only these errors are reported and the loop goes on; any other exception ends the
        // program.
        Console.WriteLine($"Cannot run \"{line}\": {ex.Message}");
    }

    // The status is printed after page commands even when the command failed.
    if (words[0] is "page" or "mode" or "interval" or "add" or "delete" or "test" or "save")
        Console.WriteLine($"Status: {page.StatusText}");
}

await host.StopAsync();
