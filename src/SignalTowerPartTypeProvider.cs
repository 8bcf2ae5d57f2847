/*
 * Declares the one part type this plugin contributes: "SignalTower", backed by SignalTowerPart,
 * with a display label. The array is static, so every provider instance returns the same list.
 */
using System.Collections.Generic;
using Plugin.Component.SignalTower.Parts;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.SignalTower
{
    [Singleton<IPartTypeProvider>]
    public sealed class SignalTowerPartTypeProvider : IPartTypeProvider
    {
        private static readonly PartTypeDescriptor[] Types =
        {
            new PartTypeDescriptor("SignalTower", typeof(SignalTowerPart), "信号塔（四色灯+蜂鸣器）"),
        };

        public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
    }
}
