/*
 * Lays out the visible children in rows that wrap at the available width. MeasureOverride measures
 * each child, then runs the shared Arrange pass without placing anything to compute the panel
 * size. ArrangeOverride runs the same pass again and places each child at the positions it
 * computes. Changing any of the three properties invalidates measure, so both passes run again.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalroLia.App.Controls;

/// <summary>
/// Legt die Kinder zeilenweise von links nach rechts und bricht um, wo die Breite endet.
/// Mit <see cref="StretchLastChild"/> füllt das letzte Kind (etwa ein Eingabefeld hinter Chips)
/// den Rest der Zeile; bleibt dort weniger als <see cref="LastChildMinWidth"/>, beginnt es eine neue Zeile.
/// </summary>
public sealed partial class WrapPanel : Panel
{
    /// <summary>
    /// Used both as the horizontal gap between children and as the vertical gap between rows. The
    /// default is 4.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
        nameof(Spacing), typeof(double), typeof(WrapPanel), new PropertyMetadata(4d, OnLayoutChanged));

    public static readonly DependencyProperty StretchLastChildProperty = DependencyProperty.Register(
        nameof(StretchLastChild), typeof(bool), typeof(WrapPanel), new PropertyMetadata(true, OnLayoutChanged));

    public static readonly DependencyProperty LastChildMinWidthProperty = DependencyProperty.Register(
        nameof(LastChildMinWidth), typeof(double), typeof(WrapPanel), new PropertyMetadata(120d, OnLayoutChanged));

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public bool StretchLastChild
    {
        get => (bool)GetValue(StretchLastChildProperty);
        set => SetValue(StretchLastChildProperty, value);
    }

    public double LastChildMinWidth
    {
        get => (double)GetValue(LastChildMinWidthProperty);
        set => SetValue(LastChildMinWidthProperty, value);
    }

    private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((WrapPanel)d).InvalidateMeasure();

    protected override Size MeasureOverride(Size availableSize)
    {
        // Each child gets the full width and unlimited height, so DesiredSize holds its natural
        // height. The width may itself be infinite.
        foreach (var child in Children)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Arrange(availableSize.Width, place: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Arrange(finalSize.Width, place: true);
        return finalSize;
    }

    /// <summary>
    /// Example with width 300, spacing 4, two children 100 wide and a last child 50 wide with
    /// minimum 120: x reaches 208 after the second child. 208 + 120 exceeds 300, so the last child
    /// wraps to x = 0 and stretches to max(50, 300) = 300.
    /// </summary>
    private Size Arrange(double width, bool place)
    {
        double x = 0, y = 0, rowHeight = 0, usedWidth = 0;
        // Collapsed children are skipped, so "last" means the last visible child.
        var visible = Children.Where(c => c.Visibility == Visibility.Visible).ToList();
        for (var i = 0; i < visible.Count; i++)
        {
            var child = visible[i];
            var size = child.DesiredSize;
            var last = i == visible.Count - 1;
            var needed = last && StretchLastChild ? Math.Max(size.Width, LastChildMinWidth) : size.Width;
            // The x > 0 check keeps a child that is wider than the whole row on the current row,
            // so an empty row is never started for it.
            if (x > 0 && x + needed > width)
            {
                x = 0;
                y += rowHeight + Spacing;
                rowHeight = 0;
            }

            // With infinite width there is no remainder to fill, so the last child keeps its
            // desired width.
            var childWidth = last && StretchLastChild && !double.IsInfinity(width)
                ? Math.Max(size.Width, width - x)
                : size.Width;
            if (place) child.Arrange(new Rect(x, y, childWidth, size.Height));
            x += childWidth + Spacing;
            // The trailing spacing after the rightmost child is removed again.
            usedWidth = Math.Max(usedWidth, x - Spacing);
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        // With a finite width, the reported width never exceeds it. The height is the bottom of
        // the last row.
        return new Size(double.IsInfinity(width) ? usedWidth : Math.Min(width, usedWidth), y + rowHeight);
    }
}
