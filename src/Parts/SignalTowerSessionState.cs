/*
 * Holds the override behavior, last tower state and buzzer mute flag together.
 */
using Plugin.Component.SignalTower.Models;

namespace Plugin.Component.SignalTower.Parts;

internal sealed record SignalTowerSessionState(
    string? OverrideBehaviorId,
    SignalTowerState LastSignalState,
    bool BuzzerMuted);
