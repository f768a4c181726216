using Microsoft.UI.Xaml;

namespace SpaceMap.Pages;

/// <summary>One row of the clearing tray: a marked item, or one the last Clear acted on.</summary>
public sealed class TrayItem
{
    public string Name { get; init; } = "";
    public string Size { get; init; } = "";
    // The core's one-line message while marked; what the Clear did once it ran.
    public string Message { get; init; } = "";
    public Visibility MessageVisibility => Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    // Name may be cut in the middle; screen readers get the whole path.
    public string AccessibleName { get; init; } = "";
    public bool CanUnmark { get; init; }
    public string UnmarkName => "Unmark " + Name;
    public Action? Unmark { get; init; }

    public void OnUnmark(object sender, RoutedEventArgs e) => Unmark?.Invoke();
}
