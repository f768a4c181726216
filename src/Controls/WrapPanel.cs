using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SpaceMap.Controls;

/// <summary>
/// Lays its children out left to right, wrapping onto a new row whenever
/// the next child will not fit in the panel's width. The ribbon's command
/// rows use it instead of XAML's stock <c>StackPanel</c>, which wraps
/// nothing -- a narrow window would push the trailing commands off the
/// edge instead of down into a second row.
///
/// Every row is as tall as its own tallest child, with breathing room
/// between rows.
/// </summary>
public sealed class WrapPanel : Panel
{
    /// <summary>Gap between two controls on the same row.</summary>
    public double HorizontalSpacing { get; set; } = 16;

    /// <summary>Gap between one row and the next.</summary>
    public double VerticalSpacing { get; set; } = 4;

    /// <summary>
    /// Each child is measured against the full available width but unbounded height, so a child may
    /// ask to be as tall as it likes while a row never grows wider than the panel.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double x = 0, y = 0, rowHeight = 0, widest = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            var d = child.DesiredSize;

            // The x > 0 test keeps a child wider than the panel on its own row instead of opening
            // an empty row first; it then overflows that row alone.
            if (x > 0 && x + d.Width > availableSize.Width)
            {
                y += rowHeight + VerticalSpacing;
                x = 0;
                rowHeight = 0;
            }

            x += d.Width + HorizontalSpacing;
            // Subtracting the spacing drops the trailing gap after the last child, e.g. two
            // 100-wide children give x = 232 but a row width of 216.
            widest = Math.Max(widest, x - HorizontalSpacing);
            rowHeight = Math.Max(rowHeight, d.Height);
        }

        // An unbounded width -- which is what an `ItemsPresenter` or a
        // ScrollViewer hands a child asking "how big are you allowed to
        // be?" -- must not echo back as an infinite desired size here.
        // Only a panel that was actually squeezed down to a concrete width
        // should report that width; otherwise it asks for exactly as much
        // as its content needs and lets its own parent clip the rest off.
        return new Size(
            double.IsInfinity(availableSize.Width) ? widest : Math.Min(widest, availableSize.Width),
            y + rowHeight);
    }

    /// <summary>
    /// Must repeat the wrap test of MeasureOverride exactly, against finalSize.Width, or children
    /// land on rows that differ from the height that was measured.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            var d = child.DesiredSize;

            if (x > 0 && x + d.Width > finalSize.Width)
            {
                y += rowHeight + VerticalSpacing;
                x = 0;
                rowHeight = 0;
            }

            // Children keep their desired size and are top-aligned in their row; a shorter child
            // is not stretched to the row height.
            child.Arrange(new Rect(x, y, d.Width, d.Height));
            x += d.Width + HorizontalSpacing;
            rowHeight = Math.Max(rowHeight, d.Height);
        }
        return finalSize;
    }
}
