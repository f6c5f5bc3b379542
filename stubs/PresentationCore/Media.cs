// Stand-in for WPF's PresentationCore in the launcher's tests on Linux: the colours and brushes LauncherFixer builds
// when it loads ("#AARRGGBB" text in, the same text out).
using System.Globalization;

namespace System.Windows.Media;

public struct Color
{
    public byte A { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }

    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
}

public static class ColorConverter
{
    /// <summary>
    /// Reads "#AARRGGBB" or "#RRGGBB".
    /// </summary>
    public static object ConvertFromString(string value)
    {
        var hex = value.TrimStart('#');
        var argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color { A = (byte)(argb >> 24), R = (byte)(argb >> 16), G = (byte)(argb >> 8), B = (byte)argb };
    }
}

public class SolidColorBrush
{
    public SolidColorBrush(Color color)
    {
        Color = color;
    }

    public Color Color { get; }

    public override string ToString() => Color.ToString();
}
