/*
 * Provides main-page helpers: a flag read once from the environment, a walk up the visual tree
 * that tests whether a focused element lies inside a root, and a builder that lays out one tray
 * row with name, size and unmark button above a message line spanning all three columns.
 */
namespace SpaceMap.Pages;

using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

public sealed partial class MainPage : UserControl
{
    /// <summary>
    /// True only when the variable is exactly "0"; unset or any other value gives false, and later
    /// environment changes are not seen.
    /// </summary>
    internal static readonly bool LegacyPanels = Environment.GetEnvironmentVariable("SPACEMAP_LIVE_PANELS") == "0";

    /// <summary>Whether the focused element is the root itself or lies beneath it in the visual tree.</summary>
    static bool IsWithin(DependencyObject root, DependencyObject focused)
    {
        // Stops when the root matches or GetParent returns null at the tree top; a null focused
        // element returns false at once.
        for (var d = focused; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d == root)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One row of the tray list, filled once from its item.</summary>
    static Grid CreateTrayRow(TrayItem item)
    {
        var row = new Grid();
        // The name column takes the remaining width while size and button fit their content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var size = new TextBlock();
        Grid.SetColumn(size, 1);

        var unmark = new Button();
        Grid.SetColumn(unmark, 2);
        // With a null item the click does nothing, as the null-conditional skips the call.
        unmark.Click += (sender, e) => item?.OnUnmark(sender, e);

        var name = new TextBlock();
        Grid.SetColumn(name, 0);

        var message = new TextBlock();
        Grid.SetRow(message, 1);
        Grid.SetColumnSpan(message, 3);

        row.Children.Add(size);
        row.Children.Add(unmark);
        row.Children.Add(name);
        row.Children.Add(message);

        // A null item leaves empty text and an enabled, unnamed button.
        if (item is not null)
        {
            AutomationProperties.SetName(row, item.AccessibleName);
            size.Text = item.Size ?? string.Empty;
            unmark.IsEnabled = item.CanUnmark;
            AutomationProperties.SetName(unmark, item.UnmarkName);
            ToolTipService.SetToolTip(unmark, item.UnmarkName);
            name.Text = item.Name ?? string.Empty;
            message.Text = item.Message ?? string.Empty;
            message.Visibility = item.MessageVisibility;
        }

        return row;
    }
}
