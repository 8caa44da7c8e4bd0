/*
 * Lays out visible children in a grid of equal-width columns sized to the available width, with a
 * minimum section width and a configurable gap. Measure and arrange derive the column count the
 * same way, so they agree on the grid. In one column each child keeps its own height; otherwise
 * every row shares one uniform height.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;

namespace JobTracker.Client.Avalonia.Views.Dashboard;

public sealed class DashboardSectionGrid : Panel
{
    private const double MinimumSectionWidth = 208;

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<DashboardSectionGrid, double>(nameof(Spacing), 10);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    static DashboardSectionGrid()
    {
        AffectsMeasure<DashboardSectionGrid>(SpacingProperty);
    }

    private int ColumnCount(int count, double width)
    {
        // Unbounded width puts every child in a single row.
        if (!double.IsFinite(width))
            return count;
        // Rows are computed first, then columns rebalanced: width 700, spacing 10 fits 710/218 = 3
        // columns, but 4 children need 2 rows, so (4+1)/2 = 2 columns gives a 2x2 grid instead of
        // 3 plus 1.
        int columns = Math.Clamp((int)((width + Spacing) / (MinimumSectionWidth + Spacing)), 1, count);
        int rows = (count + columns - 1) / columns;
        return (count + rows - 1) / rows;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children.Where(child => child.IsVisible).ToArray();
        if (children.Length == 0) return new Size();
        var columns = ColumnCount(children.Length, availableSize.Width);
        var width = Math.Max(0, (availableSize.Width - (columns - 1) * Spacing) / columns);
        foreach (var child in children)
            child.Measure(new Size(width, double.PositiveInfinity));

        var rows = (children.Length + columns - 1) / columns;
        // With several columns, every row takes the tallest child's height.
        var height = columns == 1 ? children.Sum(child => child.DesiredSize.Height) : children.Max(child => child.DesiredSize.Height) * rows;
        // Under infinite width the cell width is infinite, so the widest child is used to keep the
        // reported size finite.
        if (!double.IsFinite(width))
            width = children.Max(child => child.DesiredSize.Width);
        return new Size(width * columns + (columns - 1) * Spacing, height + (rows - 1) * Spacing);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(child => child.IsVisible).ToArray();
        if (children.Length == 0) return finalSize;

        var columns = ColumnCount(children.Length, finalSize.Width);
        var rows = (children.Length + columns - 1) / columns;
        var cellWidth = Math.Max(0, (finalSize.Width - (columns - 1) * Spacing) / columns);
        var cellHeight = Math.Max(0, (finalSize.Height - (rows - 1) * Spacing) / rows);
        var y = 0d;

        for (var index = 0; index < children.Length; index++)
        {
            var rowHeight = columns == 1 ? children[index].DesiredSize.Height : cellHeight;
            children[index].Arrange(new Rect(
                index % columns * (cellWidth + Spacing),
                y,
                cellWidth,
                rowHeight));
            // The vertical offset advances only after the last cell of each row.
            if ((index + 1) % columns == 0)
                y += rowHeight + Spacing;
        }

        return finalSize;
    }
}
