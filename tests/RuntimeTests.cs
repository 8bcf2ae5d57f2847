/*
 * Exercises the tower at run time through a simulated host: start and stop, running without a
 * tower part, a topology rebuild, a part swap, and failed output writes. Each test loads the
 * module and, where needed, adds a tower part named "Tower" and starts the host. It then drives
 * the equipment state and alarms, and reads the collected state events and the simulated outputs.
 */
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Services;
using Prism.Events;
using SDM.Core.Enums;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Events;
using SDM.Equipment.States;

namespace Plugin.Component.SignalTower.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task Start_attaches_the_tree_tower_ready_broadcasts_and_stop_turns_every_output_off()
    {
        var host = PluginHost.Load();
        var tower = host.AddTower();
        // Running is set before start, so the lit Green and the last event's Green of 1 come from
        // start itself and not from a later state change.
        host.PartTree.Current.StateMachine.CurrentState = EquipmentState.Running;
        var events = host.Collect<SignalTowerStateEvent>();

        await host.StartAsync();

        Assert.Same(tower, host.Container.Resolve<SignalTowerPartHost>().CurrentPart);
        Assert.True(host.Lit("Green"));
        // Start publishes exactly two state events; adding or removing a publish on the start path
        // breaks this count.
        Assert.Equal(2, events.Count);
        Assert.Equal(1, events[^1].Green);

        await host.StopAsync();

        Assert.All(host.Hardware.Outputs.Values, output => Assert.False(output.Value));
    }

    [Fact]
    public async Task Without_a_tower_part_the_software_tower_publishes_the_state_and_mutes()
    {
        var host = PluginHost.Load();
        // With no parts in the tree, the buzzer resolved next is the software tower rather than a
        // part.
        host.SetParts();
        var events = host.Collect<SignalTowerStateEvent>();
        var buzzer = host.Container.Resolve<ISignalTowerBuzzer>();
        await host.StartAsync();

        host.SetState(EquipmentState.Running);
        // Event fields run Red, Yellow, Green, Blue, then the state text and four flags; Running
        // gives Green 1 and nothing else.
        Assert.Equal(new SignalTowerStateEvent(0, 0, 1, 0, SignalStateMapper.StateText(SignalTowerState.Running), true, true, true, true), events[^1]);

        host.Alarms.Raise(AlarmLevel.Major);
        Assert.Equal(1, events[^1].Red);
        Assert.True(buzzer.IsRinging);
        Assert.True(buzzer.Mute());
        Assert.True(buzzer.IsMuted);
        // No hardware output exists here at all, so the software tower only publishes events and
        // keeps the buzzer state.
        Assert.Empty(host.Hardware.Outputs);
    }

    [Fact]
    public async Task A_topology_rebuild_stops_the_old_part_and_a_part_swap_hands_over_takeover_and_mute()
    {
        var (host, first) = await PluginHost.StartWithTowerAsync();
        var partHost = host.Container.Resolve<SignalTowerPartHost>();
        host.SetState(EquipmentState.Running);
        // The first part takes over with Manual before the rebuild, so the test can check what the
        // rebuilt part carries.
        await first.TakeOverAsync("system:Manual");

        var rebuilt = host.AddTower();
        host.Events.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>().Publish(new EqpTopologyRebuiltEvent());
        host.SetState(EquipmentState.Idle);

        Assert.Same(rebuilt, partHost.CurrentPart);
        // The old part still reports Running after the Idle change, which shows it no longer
        // follows the equipment.
        Assert.Equal(SignalTowerState.Running, first.CurrentState);
        Assert.True(host.Lit("Yellow"));
        // Yellow lit and Blue off show that the rebuilt part follows Idle and does not carry the
        // first part's Manual takeover.
        Assert.False(host.Lit("Blue"));

        await rebuilt.TakeOverAsync("system:Warning");
        Assert.True(partHost.Mute());

        // This tower is added without a rebuild event; the next state change is enough for the
        // part host to attach it.
        var swapped = host.AddTower();
        host.SetState(EquipmentState.Idle);

        Assert.Same(swapped, partHost.CurrentPart);
        // Idle does not sound: only the carried takeover (Warning) does, and it stays muted.
        Assert.True(swapped.IsMuted);
        Assert.False(host.Lit("Buzzer"));
    }

    [Fact]
    public async Task Failed_output_writes_are_logged_once_then_one_recovery_line_with_the_count()
    {
        var log = new StringWriter();
        var (host, _) = await PluginHost.StartWithTowerAsync(log);
        foreach (var output in host.Hardware.Outputs.Values)
            output.Fault = "link down";

        host.SetState(EquipmentState.Running);
        host.SetState(EquipmentState.Running);
        int failures = Count(log, "写入失败");
        foreach (var output in host.Hardware.Outputs.Values)
            output.Fault = null;
        host.SetState(EquipmentState.Running);
        host.SetState(EquipmentState.Running);

        // Two faulty passes give five failure lines in all, because the repeat failure on the
        // second pass is suppressed.
        Assert.Equal(5, failures);
        Assert.Equal(failures, Count(log, "写入失败"));
        Assert.Equal(5, Count(log, "已恢复"));
        // Green's recovery line counts one suppressed failure, the write that failed again on the
        // second faulty pass.
        Assert.Contains("已恢复 (Green)（其间抑制 1 条", log.ToString());
        Assert.True(host.Lit("Green"));
    }

    /// <summary>
    /// Splits the log on newlines and counts the lines that contain the text.
    /// </summary>
    private static int Count(StringWriter log, string text)
        => log.ToString().Split('\n').Count(line => line.Contains(text));
}
