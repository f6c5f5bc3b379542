// Stand-in for the unserved package HandyControl: a WPF window with the caption-button brushes the launcher sets.
using System.Windows;
using System.Windows.Media;

namespace HandyControl.Controls;

public class Window : System.Windows.Window
{
    public static readonly DependencyProperty CloseButtonBackgroundProperty = DependencyProperty.Register(
        nameof(CloseButtonBackground), typeof(Brush), typeof(Window), new PropertyMetadata(default(Brush)));

    public static readonly DependencyProperty CloseButtonForegroundProperty = DependencyProperty.Register(
        nameof(CloseButtonForeground), typeof(Brush), typeof(Window), new PropertyMetadata(default(Brush)));

    public static readonly DependencyProperty CloseButtonHoverBackgroundProperty = DependencyProperty.Register(
        nameof(CloseButtonHoverBackground), typeof(Brush), typeof(Window), new PropertyMetadata(default(Brush)));

    public static readonly DependencyProperty CloseButtonHoverForegroundProperty = DependencyProperty.Register(
        nameof(CloseButtonHoverForeground), typeof(Brush), typeof(Window), new PropertyMetadata(default(Brush)));

    public Brush CloseButtonBackground
    {
        get => (Brush)GetValue(CloseButtonBackgroundProperty);
        set => SetValue(CloseButtonBackgroundProperty, value);
    }

    public Brush CloseButtonForeground
    {
        get => (Brush)GetValue(CloseButtonForegroundProperty);
        set => SetValue(CloseButtonForegroundProperty, value);
    }

    public Brush CloseButtonHoverBackground
    {
        get => (Brush)GetValue(CloseButtonHoverBackgroundProperty);
        set => SetValue(CloseButtonHoverBackgroundProperty, value);
    }

    public Brush CloseButtonHoverForeground
    {
        get => (Brush)GetValue(CloseButtonHoverForegroundProperty);
        set => SetValue(CloseButtonHoverForegroundProperty, value);
    }
}
