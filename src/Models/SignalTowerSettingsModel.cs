using System.ComponentModel;

namespace Plugin.Component.SignalTower.Models;

public sealed class SignalTowerSettingsModel
{
    /// <summary>
    /// Defaults to an empty list, never null, so readers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<SignalStateBehaviorModel> StateBehaviors { get; set; } = [];
    public int SlowBlinkIntervalMs { get; set; } = 1000;
    public int FastBlinkIntervalMs { get; set; } = 300;
}
