using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace ARModLauncher.ValueConverters;

/// <summary>
/// Shows an enum value by its Display name (localized through its resource), else its
/// Description, else its name: GameDisplayMode.Windowed shows Option_DisplayModeWindowed.
/// </summary>
[ValueConversion(typeof(Enum), typeof(string))]
public class EnumDescriptionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Enum enumValue)
            return value;
        var field = enumValue.GetType().GetField(enumValue.ToString());
        return field?.GetCustomAttribute<DisplayAttribute>()?.GetName()
               ?? field?.GetCustomAttribute<DescriptionAttribute>()?.Description
               ?? enumValue.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
