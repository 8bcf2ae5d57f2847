/*
 * Offers the signal tower's state behaviors as the choices of a flow parameter that names this
 * provider. Each call to Provide reads the active settings and gives one option per behavior. The
 * option's value is the behavior's id. A system state's label is its localized name, falling back
 * to the enum name, and a custom behavior's label is its own name. The description tells the two
 * kinds apart.
 */
using System.Collections.Generic;
using System.Linq;
using Plugin.Component.SignalTower.Services;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;

namespace Plugin.Component.SignalTower.Providers {
    /// <summary>
    /// The example picks this provider out of every registered IParamOptionsProvider with Single on
    /// Name, so the name has to stay unique among them.
    /// </summary>
    [Singleton<IParamOptionsProvider>]
    public sealed class SignalTowerBehaviorOptionsProvider(SignalTowerSettingsService settingsService)
        : IParamOptionsProvider {
        /// <summary>A device method parameter can refer to this Provider by name.</summary>
        public const string ProviderName = "SignalTowerBehavior";
        private readonly SignalTowerSettingsService _settingsService = settingsService;

        /// <inheritdoc />
        public string Name => ProviderName;

        /// <inheritdoc />
        public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
            => [.. _settingsService.LoadActive().StateBehaviors.Select(behavior => new ParamOptionInfo {
                Value = behavior.Id,
                Label = behavior.State is { } state
                    ? Loc.T($"SignalTower.State.{state}", state.ToString())
                    : behavior.Name,
                Description = behavior.State is null ? "工程师自定义状态行为" : "系统状态行为"
            })];
    }
}
