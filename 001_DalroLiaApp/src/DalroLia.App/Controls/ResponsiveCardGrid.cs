using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace DalroLia.App.Controls;

/// <summary>
/// Self-contained auto-fit card dashboard panel (two columns by default). Depends only on
/// WinUI. A full-span card owns its own row; at a single column every card spans; the
/// cells of a row share the inner width evenly and a row is as tall as its tallest card.
/// </summary>
public sealed class ResponsiveCardGrid : Panel
{
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(ResponsiveCardGrid),
            new PropertyMetadata(24d, Relayout));

    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(ResponsiveCardGrid),
            new PropertyMetadata(538d, Relayout));

    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(ResponsiveCardGrid),
            new PropertyMetadata(2, Relayout));

    public static readonly DependencyProperty PaddingProperty =
        DependencyProperty.Register(nameof(Padding), typeof(Thickness), typeof(ResponsiveCardGrid),
            new PropertyMetadata(default(Thickness), Relayout));

    /// <summary>CardSpan.Single/Full — read per child on each measure so a XAML-set value is honoured.</summary>
    public static readonly DependencyProperty CardSpanProperty =
        DependencyProperty.RegisterAttached("CardSpan", typeof(CardSpan), typeof(ResponsiveCardGrid),
            new PropertyMetadata(CardSpan.Single, Relayout));

    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double MinColumnWidth { get => (double)GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
    public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    public static CardSpan GetCardSpan(DependencyObject element) => (CardSpan)element.GetValue(CardSpanProperty);
    public static void SetCardSpan(DependencyObject element, CardSpan value) => element.SetValue(CardSpanProperty, value);

    /// <summary>
    /// Widest column count fitting the available width: n fit when n*min + (n-1)*spacing
    /// ≤ width. A degenerate width, minimum or maximum collapses to one column; the result
    /// is clamped to maxColumns.
    /// </summary>
    public static int ColumnCount(double width, double minColumnWidth, double spacing, int maxColumns)
    {
        if (width <= 0 || minColumnWidth <= 0 || maxColumns < 1) return 1;
        // Solving n*min + (n-1)*spacing ≤ width for n gives n ≤ (width + spacing) / (min +
        // spacing). With the defaults, width 1100 gives 1124 / 562 = 2 columns and width 1099
        // gives 1.998, so 1.
        int count = (int)Math.Floor((width + spacing) / (minColumnWidth + spacing));
        // A width narrower than one minimum column floors to 0, which is raised to 1.
        return Math.Clamp(Math.Max(1, count), 1, maxColumns);
    }

    private static void Relayout(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        // A CardSpan change on a child re-measures the grid that hosts it.
        if (sender is ResponsiveCardGrid grid) grid.InvalidateMeasure();
        else if (sender is FrameworkElement element && element.Parent is ResponsiveCardGrid parent) parent.InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var pad = Padding;
        double inner = InnerWidth(availableSize.Width, pad);
        var rows = Plan(inner);
        foreach (var row in rows)
        {
            double cell = CellWidth(inner, row.Count);
            // Unbounded height lets DesiredSize report each card's natural height, which RowHeight
            // reads.
            foreach (var child in row) child.Measure(new Size(cell, double.PositiveInfinity));
        }
        double height = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0) height += Spacing;
            height += RowHeight(rows[i]);
        }
        // A measured size cannot be infinite, so fit-content reports the width actually used.
        double w = double.IsInfinity(availableSize.Width) ? inner + pad.Left + pad.Right : availableSize.Width;
        return new Size(Math.Max(0, w), height + pad.Top + pad.Bottom);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var pad = Padding;
        double inner = InnerWidth(finalSize.Width, pad);
        var rows = Plan(inner);
        double y = pad.Top;
        foreach (var row in rows)
        {
            double rowH = RowHeight(row);
            double cell = CellWidth(inner, row.Count);
            double x = pad.Left;
            foreach (var child in row)
            {
                // Every card gets the full row height, so shorter cards stretch to the tallest.
                child.Arrange(new Rect(x, y, cell, rowH));
                x += cell + Spacing;
            }
            y += rowH + Spacing;
        }
        return finalSize;
    }

    /// <summary>Padding-stripped column band; a fit-content (+inf) width claims min*maxColumns plus one spacing.</summary>
    private double InnerWidth(double available, Thickness pad)
    {
        // With the defaults this is 538 * 2 + 24 = 1100 before padding, exactly two minimum
        // columns and one gap.
        double width = double.IsInfinity(available)
            ? MinColumnWidth * Math.Max(1, MaxColumns) + Spacing
            : available;
        return Math.Max(0, width - pad.Left - pad.Right);
    }

    private static double RowHeight(IReadOnlyList<UIElement> row) =>
        row.Count == 0 ? 0 : row.Max(child => child.DesiredSize.Height);

    /// <summary>
    /// Example: inner 1100, two cells, spacing 24 gives (1100 - 24) / 2 = 538 each.
    /// </summary>
    private double CellWidth(double inner, int count) =>
        count <= 1 ? inner : Math.Max(0, (inner - Spacing * (count - 1)) / count);

    /// <summary>
    /// Partition the visible children into layout rows: a spanning child owns its own
    /// one-cell row; at a single column every child spans; otherwise plain children fill
    /// columns left→right. Order is kept.
    /// </summary>
    private List<List<UIElement>> Plan(double inner)
    {
        int columns = ColumnCount(inner, MinColumnWidth, Spacing, MaxColumns);
        var rows = new List<List<UIElement>>();
        var plain = new List<UIElement>();
        foreach (var child in Children)
        {
            // Collapsed children take no cell and no spacing, and are not measured or arranged
            // here.
            if (child.Visibility == Visibility.Collapsed) continue;
            // At one column every card gets its own row, whatever its CardSpan.
            if (GetCardSpan(child) == CardSpan.Full || columns == 1)
            {
                // Flushing the partial row first keeps child order. That row then has fewer cells
                // than columns, and CellWidth divides by its own count, so its cells widen.
                if (plain.Count > 0) { rows.Add(plain); plain = new List<UIElement>(); }
                rows.Add(new List<UIElement> { child });
            }
            else
            {
                plain.Add(child);
                // A row closes as soon as it holds one card per column.
                if (plain.Count >= columns) { rows.Add(plain); plain = new List<UIElement>(); }
            }
        }
        if (plain.Count > 0) rows.Add(plain);
        return rows;
    }
}
