/*
 * Drives a started tower part, and in one test the software tower, through equipment states,
 * alarms, takeovers, mute and pattern tests, and checks lamps, blinking, buzzer and state events.
 * The last test checks the state mapper on its own. It shows that an alarm outranks the equipment
 * state, and that a low alarm level or no alarm falls through to the state.
 */
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Services;
using SDM.Core.Enums;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Events;
using SDM.Equipment.States;

namespace Plugin.Component.SignalTower.Tests;

public class TowerTests
{
    [Fact]
    public async Task The_equipment_state_and_highest_alarm_drive_lamps_blinks_buzzer_and_the_state_event()
    {
        var (host, tower) = await PluginHost.StartWithTowerAsync();
        var events = host.Collect<SignalTowerStateEvent>();

        host.SetState(EquipmentState.Paused);
        // Paused gives Yellow 2 in the event; the pumped blink tick turns the lamp off, so 2 is a
        // blinking mode.
        Assert.Equal(new SignalTowerStateEvent(0, 2, 0, 0, SignalStateMapper.StateText(SignalTowerState.Paused), true, true, true, true), events[^1]);
        Assert.True(host.Lit("Yellow"));
        tower.PumpBlinkTickForTest();
        Assert.False(host.Lit("Yellow"));

        // A Major alarm outranks Paused: the state becomes Alarm, Red lights, Yellow goes off and
        // the buzzer rings.
        host.Alarms.Raise(AlarmLevel.Major);
        Assert.Equal(SignalTowerState.Alarm, tower.CurrentState);
        Assert.True(host.Lit("Red"));
        Assert.False(host.Lit("Yellow"));
        Assert.True(tower.IsRinging);

        host.Alarms.Clear();
        // Once the alarm clears, Offline turns every output off.
        host.SetState(EquipmentState.Offline);
        Assert.All(host.Hardware.Outputs.Values, output => Assert.False(output.Value));
    }

    [Fact]
    public async Task Takeover_applies_a_behaviour_by_id_until_release_and_rejects_an_unknown_id()
    {
        var (host, tower) = await PluginHost.StartWithTowerAsync();
        ISignalTower signalTower = tower;
        host.SetState(EquipmentState.Running);

        // Takeover ids ignore case; the Manual behaviour lights Blue in place of Running's Green.
        Assert.True((await signalTower.TakeOverAsync("SYSTEM:MANUAL")).IsSuccess);
        Assert.True(host.Lit("Blue"));
        Assert.False(host.Lit("Green"));

        // An unknown id fails with code SignalTowerBehaviorNotFound and leaves the current
        // takeover lit.
        var unknown = await signalTower.TakeOverAsync("custom:none");
        Assert.False(unknown.IsSuccess);
        Assert.Equal("SignalTowerBehaviorNotFound", unknown.Code);
        Assert.True(host.Lit("Blue"));

        // Release returns to the live state, Green for Running.
        Assert.True((await signalTower.ReleaseAsync()).IsSuccess);
        Assert.True(host.Lit("Green"));
        Assert.False(host.Lit("Blue"));
    }

    [Fact]
    public async Task An_emergency_stop_is_never_overridden_by_a_takeover()
    {
        var (host, tower) = await PluginHost.StartWithTowerAsync();
        var events = host.Collect<SignalTowerStateEvent>();
        await tower.TakeOverAsync("system:Manual");

        // Emergency stop wins over the Manual takeover: the event shows Red 3, Blue goes off and
        // the buzzer rings.
        host.Alarms.Raise(AlarmLevel.EmergencyStop);

        Assert.Equal(3, events[^1].Red);
        Assert.False(host.Lit("Blue"));
        Assert.True(tower.IsRinging);
    }

    [Fact]
    public async Task The_part_host_mutes_the_ringing_buzzer_of_its_part()
    {
        var (host, _) = await PluginHost.StartWithTowerAsync();
        var buzzer = host.Container.Resolve<ISignalTowerBuzzer>();
        host.Alarms.Raise(AlarmLevel.Major);

        // Muting through the resolved part host silences the buzzer on the attached part, output
        // included.
        Assert.True(buzzer.Mute());

        Assert.True(buzzer.IsMuted);
        Assert.False(buzzer.IsRinging);
        Assert.False(host.Lit("Buzzer"));
    }

    [Fact]
    public async Task Mute_is_refused_when_silent_or_muted_and_cleared_by_a_new_state_or_a_new_alarm()
    {
        var (host, tower) = await PluginHost.StartWithTowerAsync();
        host.SetState(EquipmentState.Running);
        // Mute is refused while nothing rings.
        Assert.False(tower.Mute());

        host.Alarms.Raise(AlarmLevel.Major);
        Assert.True(tower.Mute());
        // A second mute is refused while the buzzer is already muted.
        Assert.False(tower.Mute());

        // A higher alarm after the mute rings again on the part tower.
        host.Alarms.Raise(AlarmLevel.Critical);
        Assert.True(tower.IsRinging);

        Assert.True(tower.Mute());
        // Calling ApplyState directly with an emergency stop clears the mute as well.
        tower.ApplyState(EquipmentState.Running, AlarmLevel.EmergencyStop);
        Assert.True(tower.IsRinging);
    }

    [Fact]
    public async Task The_software_tower_keeps_its_mute_for_a_state_and_clears_it_on_a_new_state()
    {
        var host = PluginHost.Load();
        host.SetParts();
        var buzzer = host.Container.Resolve<ISignalTowerBuzzer>();
        await host.StartAsync();
        // The software tower also refuses to mute while nothing rings.
        Assert.False(buzzer.Mute());

        host.Alarms.Raise(AlarmLevel.Major);
        Assert.True(buzzer.Mute());
        Assert.False(buzzer.Mute());
        host.Alarms.Raise(AlarmLevel.Critical);
        // Critical after Major stays muted here, since both map to the Alarm state; the part tower
        // above rings again on the same change.
        Assert.True(buzzer.IsMuted);

        host.Alarms.Raise(AlarmLevel.EmergencyStop);
        // Emergency stop is a new state, so it clears the mute and rings.
        Assert.True(buzzer.IsRinging);
    }

    [Fact]
    public async Task A_pattern_test_holds_off_live_changes_then_restores_the_live_state()
    {
        var (host, tower) = await PluginHost.StartWithTowerAsync();
        host.SetState(EquipmentState.Running);

        // While the pattern test runs, the Idle change is held back: Blue from the pattern stays
        // lit and Yellow stays off.
        Task test = tower.TestBehaviorAsync(new SignalStateBehaviorModel { Blue = SignalBehaviorMode.Solid }, 500);
        host.SetState(EquipmentState.Idle);
        Assert.True(host.Lit("Blue"));
        Assert.False(host.Lit("Yellow"));
        await test;

        // After the test completes, the held Idle state is applied, so Yellow lights and Blue goes
        // off.
        Assert.True(host.Lit("Yellow"));
        Assert.False(host.Lit("Blue"));
    }

    /// <summary>
    /// The rows trace the ranking: EmergencyStop first, then Critical and Major to Alarm and Minor
    /// to Warning, while Info and no alarm fall through to the equipment state.
    /// </summary>
    [Theory]
    [InlineData(EquipmentState.Running, AlarmLevel.EmergencyStop, SignalTowerState.EmergencyStop)]
    [InlineData(EquipmentState.Idle, AlarmLevel.Critical, SignalTowerState.Alarm)]
    [InlineData(EquipmentState.Idle, AlarmLevel.Major, SignalTowerState.Alarm)]
    [InlineData(EquipmentState.Running, AlarmLevel.Minor, SignalTowerState.Warning)]
    [InlineData(EquipmentState.Running, AlarmLevel.Info, SignalTowerState.Running)]
    [InlineData(EquipmentState.Initializing, null, SignalTowerState.Resetting)]
    [InlineData(EquipmentState.NotInitialized, null, SignalTowerState.Offline)]
    public void An_alarm_outranks_the_equipment_state_and_a_low_level_falls_through(
        EquipmentState state, AlarmLevel? alarm, SignalTowerState expected)
    {
        Assert.Equal(expected, SignalStateMapper.Map(state, alarm));
    }
}
