/*
 * Holds signal tower settings as non-nullable values; both blink intervals start at the defaults
 * declared by SignalTowerSettingsService, and behaviors start empty.
 */
using System.ComponentModel;
using Plugin.Component.SignalTower.Services;

namespace Plugin.Component.SignalTower.Models;

public sealed class SignalTowerSettingsModel
{
    public IReadOnlyList<SignalStateBehaviorModel> StateBehaviors { get; set; } = [];
    public int SlowBlinkIntervalMs { get; set; } = SignalTowerSettingsService.DefaultSlowBlinkIntervalMs;
    public int FastBlinkIntervalMs { get; set; } = SignalTowerSettingsService.DefaultFastBlinkIntervalMs;
}
