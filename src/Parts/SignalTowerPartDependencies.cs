/*
 * Groups a signal tower part's services (settings, logging, device tree, alarms and the event bus)
 * into one record.
 */
using Plugin.Component.SignalTower.Services;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Equipment.Parts;

namespace Plugin.Component.SignalTower.Parts;

internal sealed record SignalTowerPartDependencies(
    SignalTowerSettingsService Settings,
    ILogService Logger,
    IDevicePartTree DeviceTree,
    IAlarmSystem AlarmService,
    IEventAggregator EventBus);
