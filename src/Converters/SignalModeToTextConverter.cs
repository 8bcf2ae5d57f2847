/*
 * Turns signal tower lamp and buzzer modes into localized display text for WPF bindings, looking
 * up a key built from the enum member name.
 */
using System.Globalization;
using System.Windows.Data;
using Plugin.Component.SignalTower.Models;
using SDM.UI.Foundation.Localization;

namespace Plugin.Component.SignalTower.Converters;

[ValueConversion(typeof(Enum), typeof(string))]
public sealed class SignalModeToTextConverter : IValueConverter
{
    /// <summary>
    /// Lamp modes use a SignalTower.LightMode key and buzzer modes a SignalTower.BuzzerMode key,
    /// with the member name as second argument; other values use ToString, and null becomes an
    /// empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value switch
        {
            SignalBehaviorMode mode => Loc.T($"SignalTower.LightMode.{mode}", mode.ToString()),
            BuzzerBehaviorMode buzzer => Loc.T($"SignalTower.BuzzerMode.{buzzer}", buzzer.ToString()),
            _ => value?.ToString() ?? string.Empty,
        };

    /// <summary>
    /// Only one-way binding is supported, because Binding.DoNothing leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
