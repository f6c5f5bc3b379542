// Stand-in for the unserved package HandyControl: a panel stacking its children with a fixed gap between them.
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls;

public class UniformSpacingPanel : Panel
{
    public static readonly DependencyProperty OrientationProperty = StackPanel.OrientationProperty.AddOwner(
        typeof(UniformSpacingPanel),
        new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
        nameof(Spacing), typeof(double), typeof(UniformSpacingPanel),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        double along = 0, across = 0;
        var visible = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(horizontal
                ? new Size(double.PositiveInfinity, availableSize.Height)
                : new Size(availableSize.Width, double.PositiveInfinity));
            if (child.Visibility == Visibility.Collapsed)
                continue;
            visible++;
            along += horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            across = Math.Max(across, horizontal ? child.DesiredSize.Height : child.DesiredSize.Width);
        }
        along += Math.Max(0, visible - 1) * Spacing;
        return horizontal ? new Size(along, across) : new Size(across, along);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        double offset = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
                continue;
            var size = child.DesiredSize;
            child.Arrange(horizontal
                ? new Rect(offset, 0, size.Width, finalSize.Height)
                : new Rect(0, offset, finalSize.Width, size.Height));
            offset += (horizontal ? size.Width : size.Height) + Spacing;
        }
        return finalSize;
    }
}
