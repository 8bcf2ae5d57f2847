/*
 * Describes one named tower behavior: the mode of each of the four lamps and the buzzer,
 * optionally linked to a tower state.
 */
using System.ComponentModel;

namespace Plugin.Component.SignalTower.Models;

public sealed class SignalStateBehaviorModel
{
    /// <summary>
    /// Id and Name start empty rather than null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public SignalTowerState? State { get; set; }
    public SignalBehaviorMode Red { get; set; }
    public SignalBehaviorMode Yellow { get; set; }
    public SignalBehaviorMode Green { get; set; }
    public SignalBehaviorMode Blue { get; set; }
    public BuzzerBehaviorMode Buzzer { get; set; }
}
