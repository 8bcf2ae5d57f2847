/*
 * Turns the equipment's runtime state, plus an optional highest active alarm level, into a signal
 * tower state. It also gives each tower state its localized display text and each lamp behavior
 * mode a numeric indicator code. Map checks the alarm level first, so an alarm overrides whatever
 * the equipment is doing, and otherwise falls back to MapRuntime.
 */
using Plugin.Component.SignalTower.Models;
using SDM.Core.Enums;
using SDM.Equipment.States;
using SDM.UI.Foundation.Localization;

namespace Plugin.Component.SignalTower.Services
{
    internal static class SignalStateMapper
    {
        public static SignalTowerState Map(EquipmentState deviceState, AlarmLevel? highestAlarmLevel = null)
        {
            // Alarm levels take precedence over runtime state. For example, Running with a Minor
            // alarm gives Warning, and Paused with Critical gives Alarm. Any level not listed here
            // falls through to the runtime mapping, as if no alarm were active.
            if (highestAlarmLevel is { } level)
            {
                return level switch
                {
                    AlarmLevel.EmergencyStop => SignalTowerState.EmergencyStop,
                    AlarmLevel.Critical => SignalTowerState.Alarm,
                    AlarmLevel.Major => SignalTowerState.Alarm,
                    AlarmLevel.Minor => SignalTowerState.Warning,
                    _ => MapRuntime(deviceState)
                };
            }

            return MapRuntime(deviceState);
        }

        private static SignalTowerState MapRuntime(EquipmentState deviceState)
        {
            // Initializing and Resetting both show as Resetting. Any value not listed shows as
            // Offline, so a new equipment state appears dark until it is mapped here.
            return deviceState switch
            {
                EquipmentState.Offline => SignalTowerState.Offline,
                EquipmentState.Initializing => SignalTowerState.Resetting,
                EquipmentState.Idle => SignalTowerState.Idle,
                EquipmentState.Running => SignalTowerState.Running,
                EquipmentState.Paused => SignalTowerState.Paused,
                EquipmentState.AwaitingReset => SignalTowerState.AwaitingReset,
                EquipmentState.Resetting => SignalTowerState.Resetting,
                _ => SignalTowerState.Offline
            };
        }

        /// <summary>
        /// Each state looks up a localization key and supplies its own fallback text. Unlisted
        /// values reuse the Offline key, matching the Offline default in MapRuntime.
        /// </summary>
        public static string StateText(SignalTowerState state) => state switch
        {
            SignalTowerState.Idle => Loc.T("SignalTower.State.Idle", "待机"),
            SignalTowerState.Running => Loc.T("SignalTower.State.Running", "运行中"),
            SignalTowerState.Paused => Loc.T("SignalTower.State.Paused", "已暂停"),
            SignalTowerState.Warning => Loc.T("SignalTower.State.Warning", "警告"),
            SignalTowerState.Alarm => Loc.T("SignalTower.State.Alarm", "故障"),
            SignalTowerState.EmergencyStop => Loc.T("SignalTower.State.EmergencyStop", "急停"),
            SignalTowerState.AwaitingReset => Loc.T("SignalTower.State.AwaitingReset", "等待复位"),
            SignalTowerState.Resetting => Loc.T("SignalTower.State.Resetting", "复位中"),
            SignalTowerState.Manual => Loc.T("SignalTower.State.Manual", "手动"),
            SignalTowerState.Offline => Loc.T("SignalTower.State.Offline", "离线"),
            _ => Loc.T("SignalTower.State.Offline", "离线")
        };

        /// <summary>
        /// Codes run 0 to 3 in order of increasing activity. Unknown modes give 0, the same as Off,
        /// so an unrecognized mode leaves the lamp dark.
        /// </summary>
        public static int ToIndicator(SignalBehaviorMode mode) => mode switch
        {
            SignalBehaviorMode.Off => 0,
            SignalBehaviorMode.Solid => 1,
            SignalBehaviorMode.SlowBlink => 2,
            SignalBehaviorMode.FastBlink => 3,
            _ => 0
        };
    }
}
