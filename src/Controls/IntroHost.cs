using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Controls;

/// <summary>
/// The welcome card's picture: one small still map per page, in the map theme's colours.
/// Decorative: the page text says everything it shows.
/// </summary>
public sealed partial class IntroHost : UserControl
{
    /// <summary>The tiles of one made-up disk, biggest first, on a 320 × 160 map.</summary>
    private static readonly (double X, double Y, double W, double H)[] Tiles =
    [
        (0, 0, 176, 100), (176, 0, 144, 96), (0, 100, 96, 60),
        (96, 100, 80, 60), (176, 96, 80, 64), (256, 96, 64, 64),
    ];

    private readonly Canvas canvas = new() { Width = 320, Height = 160 };
    private SmTheme theme;
    private int page;

    public IntroHost()
    {
        // The Viewbox scales the fixed drawing to whatever room the card gives it.
        Content = new Viewbox { Child = canvas, Margin = new Thickness(0, 10, 0, 10) };
        IsTabStop = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
    }

    public void Show(int page)
    {
        this.page = page;
        Redraw();
    }

    /// <summary>Nothing animates, so the picture is already still.</summary>
    public void Stop()
    {
    }

    internal void ApplyTheme(SmTheme t)
    {
        theme = t;
        Redraw();
    }

    private void Redraw()
    {
        var t = theme;
        canvas.Children.Clear();
        canvas.Background = new SolidColorBrush(MapThemes.ToColor(t.Sea));
        for (int i = 0; i < Tiles.Length; i++)
        {
            var (x, y, w, h) = Tiles[i];
            var fill = MapThemes.ToColor(MapThemes.MutedTint(t, i));
            // Page 1 opens a folder, page 2 shows one grown and one shrunk, page 3 marks one
            // for clearing; page 0 is the plain map.
            bool opened = page == 1 && i == 1, marked = page == 3 && i == 3;
            if (opened)
                fill = MapThemes.ToColor(t.Hover);
            else if (marked)
                fill = MapThemes.ToColor(t.VerdictSafeBg);
            else if (page == 2 && (i == 0 || i == 4))
                fill = MapThemes.ChangeSwatch(t, i, i == 0 ? 1 : -1);
            var tile = new Rectangle
            {
                Width = w,
                Height = h,
                Fill = new SolidColorBrush(fill),
                Stroke = new SolidColorBrush(MapThemes.ToColor(opened || marked ? t.Accent : t.TileLine)),
                StrokeThickness = opened ? 3 : marked ? 2 : 1,
            };
            if (marked)
                tile.StrokeDashArray = new DoubleCollection { 3, 2 };
            Canvas.SetLeft(tile, x);
            Canvas.SetTop(tile, y);
            canvas.Children.Add(tile);
        }
    }
}
