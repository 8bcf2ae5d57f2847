using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Component.SignalTower.Services {
    [SDM.Plugin.SDK.Registration.SingletonAttribute]
    public sealed class SignalTowerSettingsService {
        /// <summary>慢闪默认周期。</summary>
        public const int DefaultSlowBlinkIntervalMs = 1000;
        /// <summary>快闪默认周期。</summary>
        public const int DefaultFastBlinkIntervalMs = 300;
        /// <summary>闪烁周期下限。</summary>
        public const int MinBlinkIntervalMs = 100;
        private readonly global::SDM.Machine.Configuration.IMachineDocument _document;
        private readonly global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel _active;
        private readonly global::SDM.Equipment.Cfg.EquipmentOptions _equipment;
        private global::SDM.Machine.Configuration.MachineDefinitionEdit? _edit;

        public SignalTowerSettingsService(
            global::SDM.Machine.Configuration.IActiveMachineDefinition active,
            global::SDM.Machine.Configuration.IMachineDocument document) {
            _document = document;
            // The active definition is captured once; _active and _equipment reflect the machine
            // at construction and do not change after Save, which only updates the edit draft.
            global::SDM.Machine.Configuration.MachineDefinition definition = active.Capture();
            _active = Read(definition);
            _equipment = definition.Equipment;
        }

        /// <summary>读取当前生效信号塔设置。</summary>
        public global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel LoadActive()
            => Clone(_active);

        /// <summary>进入编辑草稿并读取信号塔设置。</summary>
        public global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel BeginEdit() {
            _edit = _document.BeginEdit();
            return Read(_edit.Definition);
        }

        /// <summary>保存信号塔设置并刷新草稿基线。</summary>
        public void Save(global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel settings) {
            ArgumentNullException.ThrowIfNull(settings);
            Validate(settings);
            // Save needs a draft from BeginEdit; validation runs first, so invalid settings throw
            // InvalidDataException even when no draft exists.
            global::SDM.Machine.Configuration.MachineDefinitionEdit edit = _edit
                ?? throw new global::System.InvalidOperationException("请先加载信号塔设置。");
            global::SDM.Machine.Configuration.MachineDefinition definition = edit.Definition;
            definition.WriteConfiguration("Device", new global::Plugin.Component.SignalTower.Cfg.Options.SignalTowerOptions {
                SlowBlinkIntervalMs = settings.SlowBlinkIntervalMs,
                FastBlinkIntervalMs = settings.FastBlinkIntervalMs,
                StateBehaviors = settings.StateBehaviors.Select(CloneBehavior).ToList()
            }, "SignalTower");
            // Saving replaces the draft's baseline with the saved result, so later saves compare
            // against what was last written rather than the state at BeginEdit.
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
        public global::Plugin.Component.SignalTower.Models.SignalStateBehaviorModel? FindBehavior(string? behaviorId) {
            global::Plugin.Component.SignalTower.Models.SignalStateBehaviorModel? value = _active.StateBehaviors
                .FirstOrDefault(item => string.Equals(item.Id, behaviorId?.Trim(), StringComparison.OrdinalIgnoreCase));
            // Returns a copy so callers cannot mutate the cached active settings.
            return value is null ? null : CloneBehavior(value);
        }

        /// <summary>
        /// Missing blink intervals throw instead of falling back to the default constants; the read
        /// settings are validated before being returned.
        /// </summary>
        private static global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel Read(
            global::SDM.Machine.Configuration.MachineDefinition definition) {
            global::Plugin.Component.SignalTower.Cfg.Options.SignalTowerOptions options = definition.ReadConfiguration<
                global::Plugin.Component.SignalTower.Cfg.Options.SignalTowerOptions>("Device", "SignalTower");
            global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel settings = new() {
                SlowBlinkIntervalMs = options.SlowBlinkIntervalMs
                    ?? throw new global::System.IO.InvalidDataException("缺少信号塔慢闪间隔。"),
                FastBlinkIntervalMs = options.FastBlinkIntervalMs
                    ?? throw new global::System.IO.InvalidDataException("缺少信号塔快闪间隔。"),
                StateBehaviors = [.. options.StateBehaviors.Select(CloneBehavior)]
            };
            Validate(settings);
            return settings;
        }

        private static void Validate(global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel settings) {
            // Both periods must be at least MinBlinkIntervalMs; 100 passes, 99 throws. No upper
            // bound or slow-versus-fast ordering is checked.
            if (settings.SlowBlinkIntervalMs < MinBlinkIntervalMs || settings.FastBlinkIntervalMs < MinBlinkIntervalMs)
                throw new global::System.IO.InvalidDataException($"信号塔闪烁间隔不能小于 {MinBlinkIntervalMs} ms。");
            HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);
            foreach (global::Plugin.Component.SignalTower.Models.SignalStateBehaviorModel behavior in settings.StateBehaviors) {
                // Ids must be non-blank and unique ignoring case, so "system:Idle" and
                // "SYSTEM:IDLE" collide.
                if (string.IsNullOrWhiteSpace(behavior.Id) || !identifiers.Add(behavior.Id))
                    throw new global::System.IO.InvalidDataException("信号塔状态键为空或重复：" + behavior.Id);
                // A system behaviour's Id must equal GetSystemBehaviorId(State) exactly, compared
                // case-sensitively, even though uniqueness above ignores case; "system:Running"
                // passes only for that state name in that casing.
                if (behavior.State is { } state && (!global::System.Enum.IsDefined(state)
                    || behavior.Id != GetSystemBehaviorId(state)))
                    throw new global::System.IO.InvalidDataException("信号塔系统状态键无效：" + behavior.Id);
                // Only custom behaviours need a name; system ones take their label from
                // localization.
                if (behavior.State is null && string.IsNullOrWhiteSpace(behavior.Name))
                    throw new global::System.IO.InvalidDataException("信号塔自定义状态缺少名称：" + behavior.Id);
                // Each light and the buzzer must hold a defined enum value, rejecting numeric
                // casts outside the enum.
                if (!global::System.Enum.IsDefined(behavior.Red) || !global::System.Enum.IsDefined(behavior.Yellow)
                    || !global::System.Enum.IsDefined(behavior.Green) || !global::System.Enum.IsDefined(behavior.Blue)
                    || !global::System.Enum.IsDefined(behavior.Buzzer))
                    throw new global::System.IO.InvalidDataException("信号塔灯效无效：" + behavior.Id);
            }
            // Every defined SignalTowerState must appear exactly once, so removing a system entry
            // or adding a second one for the same state fails validation; custom entries have a
            // null State and are not counted here.
            foreach (global::Plugin.Component.SignalTower.Models.SignalTowerState state
                     in global::System.Enum.GetValues<global::Plugin.Component.SignalTower.Models.SignalTowerState>())
                if (settings.StateBehaviors.Count(item => item.State == state) != 1)
                    throw new global::System.IO.InvalidDataException($"信号塔必须显式配置一次状态 {state}。");
        }

        private static global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel Clone(
            global::Plugin.Component.SignalTower.Models.SignalTowerSettingsModel settings) => new() {
            SlowBlinkIntervalMs = settings.SlowBlinkIntervalMs,
            FastBlinkIntervalMs = settings.FastBlinkIntervalMs,
            StateBehaviors = [.. settings.StateBehaviors.Select(CloneBehavior)]
        };

        private static global::Plugin.Component.SignalTower.Models.SignalStateBehaviorModel CloneBehavior(
            global::Plugin.Component.SignalTower.Models.SignalStateBehaviorModel behavior) => new() {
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
        public static string GetSystemBehaviorId(global::Plugin.Component.SignalTower.Models.SignalTowerState state)
            => $"system:{state}";
    }
}

namespace Plugin.Component.SignalTower.Providers {
    using global::Plugin.Component.SignalTower.Services;

    [SDM.Plugin.SDK.Registration.SingletonAttribute<global::SDM.Flow.Abstractions.Metadata.IParamOptionsProvider>]
    public sealed class SignalTowerBehaviorOptionsProvider(SignalTowerSettingsService settingsService)
        : global::SDM.Flow.Abstractions.Metadata.IParamOptionsProvider {
        /// <summary>A device method parameter can refer to this Provider by name.</summary>
        public const string ProviderName = "SignalTowerBehavior";
        private readonly SignalTowerSettingsService _settingsService = settingsService;

        /// <inheritdoc />
        public string Name => ProviderName;

        /// <inheritdoc />
        public IReadOnlyList<global::SDM.Flow.Abstractions.Metadata.ParamOptionInfo> Provide(
            global::SDM.Flow.Abstractions.Metadata.ParamOptionsQuery query)
            => [.. _settingsService.LoadActive().StateBehaviors.Select(behavior => new global::SDM.Flow.Abstractions.Metadata.ParamOptionInfo {
                // The option value is the behaviour id, so flows store ids and resolve them later
                // through FindBehavior.
                Value = behavior.Id,
                Label = behavior.State is { } state
                    ? SDM.UI.Foundation.Localization.Loc.T($"SignalTower.State.{state}", state.ToString())
                    : behavior.Name,
                Description = behavior.State is null ? "工程师自定义状态行为" : "系统状态行为"
            })];
    }
}
