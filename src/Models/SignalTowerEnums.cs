/*
 * Lists the tower states, the modes each lamp can take, and the buzzer modes.
 */
using System.ComponentModel;

namespace Plugin.Component.SignalTower.Models;

public enum SignalTowerState
{
    Idle,
    Running,
    Paused,
    Warning,
    Alarm,
    EmergencyStop,
    Resetting,
    Manual,
    Offline,
    AwaitingReset
}

public enum SignalBehaviorMode
{
    Off,
    Solid,
    SlowBlink,
    FastBlink
}

public enum BuzzerBehaviorMode
{
    Off,
    /// <summary>
    /// This member sits between Off and Continuous, so removing it would shift the numeric values
    /// of later members.
    /// </summary>
    [Obsolete("Use SlowBeep instead.")]
    Intermittent,
    Continuous,
    SlowBeep,
    FastBeep
}
