/*
 * Draws a usage-over-time line chart on a Canvas and rebuilds every child element whenever
 * SetPoints is called or the control is resized. SetPoints stores the points, theme, contrast flag
 * and size units, and Redraw reads all of them. Redraw adds three horizontal rules, a polyline,
 * one dot per point and date-and-size labels. Time is scaled between the first and last points, so
 * the list is expected in time order. Height is scaled between the smallest and largest used
 * values.
 */
using SpaceMap.Interop;
using SpaceMap.Models;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace SpaceMap.Controls;

/// <summary>
/// A line over snapshot time: used bytes per date. It stays out of the tab order.
/// </summary>
public sealed partial class UsageChart : UserControl
{
    private readonly Canvas canvas = new();
    /// <summary>
    /// Starts empty so a resize before the first SetPoints draws nothing.
    /// </summary>
    private List<Point> points = [];
    private SmTheme theme;
    private bool highContrast;
    private int units;

    public UsageChart()
    {
        Content = canvas;
        IsTabStop = false;
        SizeChanged += (_, _) => Redraw();
    }

    internal readonly record struct Point(long AtUnixMs, long Used, bool Baseline, bool Current);

    /// <summary>
    /// The list is kept by reference rather than copied, so later changes to it appear on the next
    /// redraw.
    /// </summary>
    internal void SetPoints(List<Point> list, in SmTheme t, bool contrast, int sizeUnits)
    {
        points = list;
        theme = t;
        highContrast = contrast;
        units = sizeUnits;
        Redraw();
    }

    /// <summary>
    /// In high contrast, argb and alpha are ignored and one system color is returned. Otherwise
    /// alpha scales the existing alpha; for example, 255 × 0.08 rounds to 20.
    /// </summary>
    private Brush Token(uint argb, double alpha = 1)
    {
        if (highContrast)
        {
            return new SolidColorBrush(MapThemes.ToColor(MapThemes.Sys(8)));
        }
        var c = MapThemes.ToColor(argb);
        c.A = (byte)Math.Round(c.A * alpha);
        return new SolidColorBrush(c);
    }

    private void Redraw()
    {
        canvas.Children.Clear();
        double width = ActualWidth;
        // The negated comparison also rejects NaN widths, so nothing is drawn until the control
        // has a real size.
        if (!(width > 0) || points.Count == 0)
        {
            return;
        }
        var t = theme;
        // Guide rules sit at y 20, 70 and 120; the bottom one is drawn stronger.
        double[] rules = [20, 70, 120];
        double[] alphas = [0.08, 0.08, 0.25];
        for (int i = 0; i < 3; i++)
        {
            canvas.Children.Add(new Line
            {
                X1 = 20, X2 = width - 20, Y1 = rules[i], Y2 = rules[i],
                StrokeThickness = 1,
                Stroke = Token(t.Ink, highContrast ? 1 : alphas[i]),
            });
        }
        long t0 = points[0].AtUnixMs;
        var final = points[^1];
        long t1 = final.AtUnixMs;
        long lo = long.MaxValue, hi = long.MinValue;
        foreach (var p in points)
        {
            lo = Math.Min(lo, p.Used);
            hi = Math.Max(hi, p.Used);
        }
        // Maps time onto 40 to width−40. For example, with width 400, t0 0, t1 100 and a point at
        // 50, x is 40 + 320 × 0.5 = 200. A single point or identical times centers the point.
        double X(Point p) => points.Count == 1 || t1 == t0 ? width / 2 : 40 + (width - 80) * (p.AtUnixMs - t0) / (double)(t1 - t0);
        // Maps usage onto y 110 (lowest) up to 24 (highest). For example, lo 100, hi 200 and used
        // 150 gives 110 − 43 = 67, the same y used when all values are equal.
        double Y(Point p) => hi == lo ? 67 : 110 - 86 * (p.Used - lo) / (double)(hi - lo);
        long delta = final.Used - points[0].Used;
        // A net change smaller than Sm.NoChangeBelow counts as flat and gets the soft ink color.
        var stroke = Math.Abs(delta) < Sm.NoChangeBelow ? Token(t.InkSoft)
            : delta > 0 ? Token(t.GrewText) : Token(MapThemes.ShrankText(t));
        if (points.Count >= 2)
        {
            var line = new Polyline { Stroke = stroke, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round };
            foreach (var p in points)
            {
                line.Points.Add(new Windows.Foundation.Point(X(p), Y(p)));
            }
            canvas.Children.Add(line);
        }
        foreach (var p in points)
        {
            // Baseline points are larger solid ink dots; the others are outlined rings filled with
            // the surface color.
            double radius = p.Baseline ? 5 : 4;
            var dot = new Ellipse
            {
                Width = 2 * radius,
                Height = 2 * radius,
                Fill = p.Baseline ? Token(t.Ink) : highContrast ? new SolidColorBrush(MapThemes.ToColor(MapThemes.Sys(5))) : new SolidColorBrush(MapThemes.ToColor(t.Surface)),
                Stroke = Token(t.Ink),
                StrokeThickness = p.Baseline ? 0 : 1.5,
            };
            Canvas.SetLeft(dot, X(p) - radius);
            Canvas.SetTop(dot, Y(p) - radius);
            canvas.Children.Add(dot);
        }
        // Date labels, clamped inside the edges so none clips; labels are
        // placed newest first and an older one that would overlap is skipped.
        string today = Format.DayMonth(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Left edge of the last label placed; MaxValue guarantees the newest label always fits.
        double nextLeft = double.MaxValue;
        var style = (Style)Application.Current.Resources["CaptionTextBlockStyle"];
        var brush = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        for (int i = points.Count - 1; i >= 0; i--)
        {
            var p = points[i];
            string date = Format.DayMonth(p.AtUnixMs);
            // Scaled against hi so every label uses the unit of the largest value.
            string size = Format.SizeScaled(p.Used, hi, units);
            int space = size.IndexOf(' ');
            if (space > 0)
            {
                size = size[..space];   // axis already names the unit
            }
            var text = new TextBlock
            {
                Text = (p.Current && date == today ? "Today" : date) + " · " + size,
                Style = style,
                Foreground = brush,
            };
            // Measured before being added, so its width is known for centering and clamping.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Math.Max keeps the upper bound non-negative, since Clamp throws when min exceeds
            // max, as it would for text wider than the chart.
            double left = Math.Clamp(X(p) - text.DesiredSize.Width / 2, 0, Math.Max(0, width - text.DesiredSize.Width));
            // Requires an 8-unit gap before the label placed to its right.
            if (left + text.DesiredSize.Width + 8 > nextLeft)
            {
                continue;
            }
            nextLeft = left;
            Canvas.SetLeft(text, left);
            Canvas.SetTop(text, 124);
            canvas.Children.Add(text);
        }
    }
}
