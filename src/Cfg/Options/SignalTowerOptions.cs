/*
 * Carries signal tower configuration tagged with the Device:SignalTower path: nullable blink
 * intervals plus a list of per-state light and buzzer behaviors.
 */
using System.ComponentModel;
using Plugin.Component.SignalTower.Models;
using SDM.Core.Cfg;

namespace Plugin.Component.SignalTower.Cfg.Options;

[CfgPath("Device:SignalTower")]
public sealed class SignalTowerOptions
{
    public int? SlowBlinkIntervalMs { get; set; }
    public int? FastBlinkIntervalMs { get; set; }
    public List<SignalStateBehaviorModel> StateBehaviors { get; set; } = [];
}
