/*
 * Reads, validates and saves the signal tower settings kept in the machine definition's
 * "Device"/"SignalTower" configuration section. The constructor captures the active definition
 * once, so LoadActive, LoadBlinkIntervals, HasConfiguredResource and FindBehavior all answer from
 * that snapshot, and the settings and behaviors they return are copies. Editing is a separate
 * path: BeginEdit opens a draft on the machine document and must come before Save. Save validates
 * the settings, writes them into the draft and replaces the draft's baseline with the result of
 * the document save. Saving never updates the active snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.Component.SignalTower.Cfg.Options;
using Plugin.Component.SignalTower.Models;
using SDM.Equipment.Cfg;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.SignalTower.Services {
    [Singleton]
    public sealed class SignalTowerSettingsService {
        /// <summary>慢闪默认周期。</summary>
        public const int DefaultSlowBlinkIntervalMs = 1000;
        /// <summary>快闪默认周期。</summary>
        public const int DefaultFastBlinkIntervalMs = 300;
        /// <summary>闪烁周期下限。</summary>
        public const int MinBlinkIntervalMs = 100;
        private readonly IMachineDocument _document;
        /// <summary>
        /// Validated once at construction and never modified by this class afterwards.
        /// </summary>
        private readonly SignalTowerSettingsModel _active;
        private readonly EquipmentOptions _equipment;
        /// <summary>
        /// Stays null until BeginEdit runs, and Save throws InvalidOperationException while it is
        /// null.
        /// </summary>
        private MachineDefinitionEdit? _edit;

        public SignalTowerSettingsService(IActiveMachineDefinition active, IMachineDocument document) {
            _document = document;
            // Read throws InvalidDataException for missing intervals or invalid behaviors, so
            // construction fails instead of holding partial settings.
            MachineDefinition definition = active.Capture();
            _active = Read(definition);
            _equipment = definition.Equipment;
        }

        /// <summary>读取当前生效信号塔设置。</summary>
        public SignalTowerSettingsModel LoadActive()
            => Clone(_active);

        /// <summary>进入编辑草稿并读取信号塔设置。</summary>
        public SignalTowerSettingsModel BeginEdit() {
            // Each call replaces any earlier draft, so Save always writes to the draft opened
            // last.
            _edit = _document.BeginEdit();
            return Read(_edit.Definition);
        }

        /// <summary>保存信号塔设置并刷新草稿基线。</summary>
        public void Save(SignalTowerSettingsModel settings) {
            ArgumentNullException.ThrowIfNull(settings);
            // Validation runs before the draft check, so invalid settings are rejected even when
            // no draft is open.
            Validate(settings);
            MachineDefinitionEdit edit = _edit ?? throw new InvalidOperationException("请先加载信号塔设置。");
            MachineDefinition definition = edit.Definition;
            // Behaviors are copied so the options written to the draft share no objects with the
            // caller's model.
            definition.WriteConfiguration("Device", new SignalTowerOptions {
                SlowBlinkIntervalMs = settings.SlowBlinkIntervalMs,
                FastBlinkIntervalMs = settings.FastBlinkIntervalMs,
                StateBehaviors = settings.StateBehaviors.Select(CloneBehavior).ToList()
            }, "SignalTower");
            // The draft is kept, but its baseline becomes what the document save returned, so the
            // next Save builds on this one.
            _edit = edit with { Baseline = _document.Save(edit) };
        }

        /// <summary>读取配置绑定到当前生效设备实例的闪烁间隔。</summary>
        public (int SlowMs, int FastMs) LoadBlinkIntervals()
            => (_active.SlowBlinkIntervalMs, _active.FastBlinkIntervalMs);

        /// <summary>判断配置中是否存在端口并附带的实际资源。</summary>
        public bool HasConfiguredResource(string? portPath)
            => _equipment.EnumeratePorts()
                .Any(entry => string.Equals(entry.Path?.Trim(), portPath, StringComparison.OrdinalIgnoreCase)
                              && entry.Configuration.Resource is not null);

        /// <summary>按不区分大小写的标识查找自定义或系统状态灯效。</summary>
        public SignalStateBehaviorModel? FindBehavior(string? behaviorId) {
            // Only the argument is trimmed, and case is ignored, so " SYSTEM:Foo " matches a
            // stored "system:Foo". A null argument finds nothing because validation rejects empty
            // ids.
            SignalStateBehaviorModel? value = _active.StateBehaviors
                .FirstOrDefault(item => string.Equals(item.Id, behaviorId?.Trim(), StringComparison.OrdinalIgnoreCase));
            return value is null ? null : CloneBehavior(value);
        }

        private static SignalTowerSettingsModel Read(MachineDefinition definition) {
            // Missing intervals raise an error here; the Default interval constants are not used
            // as fallbacks.
            SignalTowerOptions options = definition.ReadConfiguration<SignalTowerOptions>("Device", "SignalTower");
            SignalTowerSettingsModel settings = new() {
                SlowBlinkIntervalMs = options.SlowBlinkIntervalMs
                    ?? throw new InvalidDataException("缺少信号塔慢闪间隔。"),
                FastBlinkIntervalMs = options.FastBlinkIntervalMs
                    ?? throw new InvalidDataException("缺少信号塔快闪间隔。"),
                StateBehaviors = [.. options.StateBehaviors.Select(CloneBehavior)]
            };
            Validate(settings);
            return settings;
        }

        private static void Validate(SignalTowerSettingsModel settings) {
            // Only the lower bound is checked: 99 fails and 100 passes. There is no upper limit
            // and no required order between slow and fast.
            if (settings.SlowBlinkIntervalMs < MinBlinkIntervalMs || settings.FastBlinkIntervalMs < MinBlinkIntervalMs)
                throw new InvalidDataException($"信号塔闪烁间隔不能小于 {MinBlinkIntervalMs} ms。");
            // Ids must be unique regardless of case, so "Alarm" and "alarm" collide.
            HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);
            foreach (SignalStateBehaviorModel behavior in settings.StateBehaviors) {
                if (string.IsNullOrWhiteSpace(behavior.Id) || !identifiers.Add(behavior.Id))
                    throw new InvalidDataException("信号塔状态键为空或重复：" + behavior.Id);
                // A state-bound behavior must use exactly the id from GetSystemBehaviorId,
                // compared with case. For example, state Foo needs "system:Foo", and "System:Foo"
                // fails.
                if (behavior.State is { } state && (!Enum.IsDefined(state)
                    || behavior.Id != GetSystemBehaviorId(state)))
                    throw new InvalidDataException("信号塔系统状态键无效：" + behavior.Id);
                // Only custom behaviors, those with no State, need a name.
                if (behavior.State is null && string.IsNullOrWhiteSpace(behavior.Name))
                    throw new InvalidDataException("信号塔自定义状态缺少名称：" + behavior.Id);
                if (!Enum.IsDefined(behavior.Red) || !Enum.IsDefined(behavior.Yellow)
                    || !Enum.IsDefined(behavior.Green) || !Enum.IsDefined(behavior.Blue)
                    || !Enum.IsDefined(behavior.Buzzer))
                    throw new InvalidDataException("信号塔灯效无效：" + behavior.Id);
            }
            // Every enum value must be bound exactly once, so a missing or doubled state fails
            // even when all ids are valid.
            foreach (SignalTowerState state in Enum.GetValues<SignalTowerState>())
                if (settings.StateBehaviors.Count(item => item.State == state) != 1)
                    throw new InvalidDataException($"信号塔必须显式配置一次状态 {state}。");
        }

        private static SignalTowerSettingsModel Clone(SignalTowerSettingsModel settings) => new() {
            SlowBlinkIntervalMs = settings.SlowBlinkIntervalMs,
            FastBlinkIntervalMs = settings.FastBlinkIntervalMs,
            StateBehaviors = [.. settings.StateBehaviors.Select(CloneBehavior)]
        };

        /// <summary>
        /// Copies field by field. Any property added to the model must be added here, or it is
        /// dropped on every load, find and save.
        /// </summary>
        private static SignalStateBehaviorModel CloneBehavior(SignalStateBehaviorModel behavior) => new() {
            Id = behavior.Id,
            Name = behavior.Name,
            State = behavior.State,
            Red = behavior.Red,
            Yellow = behavior.Yellow,
            Green = behavior.Green,
            Blue = behavior.Blue,
            Buzzer = behavior.Buzzer
        };

        /// <summary>构造系统状态的稳定键。</summary>
        public static string GetSystemBehaviorId(SignalTowerState state)
            => $"system:{state}";
    }
}
