using System;
using System.Globalization;
using System.Windows.Data;
using ARModLauncher.BackgroundTasks;

namespace ARModLauncher.ValueConverters;

/// <summary>
/// Names an output device in the device list; the null entry is the default device.
/// </summary>
[ValueConversion(typeof(BgmDevice), typeof(string))]
public class BgmDeviceConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is BgmDevice device ? device.Description : DefaultBgmDevice.Value.Description;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
