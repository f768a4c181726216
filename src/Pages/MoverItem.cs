/*
 * Display row of preformatted text and optional brushes, all set once at construction.
 */
using Microsoft.UI.Xaml.Media;

namespace SpaceMap.Pages;

public sealed class MoverItem
{
    public string Name { get; init; } = "";
    public string Where { get; init; } = "";
    public string Delta { get; init; } = "";
    public string Path { get; init; } = "";
    public Brush? DeltaBrush { get; init; }
    public Brush? BarBrush { get; init; }
    /// <summary>
    /// Recomputed on each read by joining Name, Where and Delta with commas.
    /// </summary>
    public string AccessibleName => $"{Name}, {Where}, {Delta}";
}
