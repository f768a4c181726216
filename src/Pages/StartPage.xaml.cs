/*
 * Builds the start screen: one card per volume entry, split into a disk list and a folder list,
 * plus a fixed choose-folder card and a progress card for the running survey. Nothing is built
 * until Host is set, because Rebuild returns early without it. SetVolumes and ApplyTheme rebuild
 * every card, and UpdateProgress then patches the busy state into them by walking the Border, Grid
 * and StackPanel shape that Card and ChooseFolderCard produce. Button clicks and folder drops do
 * no work here; they call back into the host's StartScan, CancelScan, ShowMapSoFar and
 * ChooseFolder, while the busy state is read from AppState.Session.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using SpaceMap.Interop;
using SpaceMap.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceMap.Pages;

/// <summary>
/// The "Survey a disk" screen.
/// </summary>
public sealed partial class StartPage : UserControl
{
  /// <summary>
  /// While this is null, Rebuild builds nothing and every click or drop handler does nothing.
  /// </summary>
  internal MainWindow? Host { get; set; }

  /// <summary>
  /// SetVolumes replaces this list wholesale, keeping the caller's list rather than copying it.
  /// </summary>
  List<VolumeEntry> volumes = new();

  internal IReadOnlyList<VolumeEntry> Volumes => volumes;

  /// <summary>
  /// Holds the button of the first entry in volumes after the last Rebuild, which may be a folder
  /// card. It stays null when volumes is empty; the choose-folder card never sets it.
  /// </summary>
  Button? firstButton;

  public StartPage()
  {
    InitializeComponent();

    StopButton.Click += (_, _) => Host?.CancelScan();
    MapSoFarButton.Click += (_, _) => Host?.ShowMapSoFar();

    DragOver += (_, e) =>
    {
      // The drop is offered only when the drag carries storage items and no survey is running.
      // Otherwise AcceptedOperation is left unchanged.
      if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems) && !AppState.Session.Busy)
      {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link;
        e.DragUIOverride.Caption = "Survey this folder";
      }
    };

    Drop += async (_, e) =>
    {
      if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        return;
      var items = await e.DataView.GetStorageItemsAsync();
      // Only the first folder among the dropped items is used. Files are ignored, and nothing
      // happens when there is no folder or no host.
      if (items.FirstOrDefault(i => i is Windows.Storage.StorageFolder) is Windows.Storage.StorageFolder folder && Host is not null)
      {
        // The path is normalised before the label and the drive-root test are derived from it, so
        // a dropped drive root is surveyed as a disk (Folder false), not as a folder.
        string path = TextRules.NormalizeRoot(folder.Path);
        Host.StartScan(new VolumeEntry { Path = path, Label = TextRules.BaseName(path), Folder = !TextRules.IsDriveRoot(path) });
      }
    };
  }

  internal void SetVolumes(List<VolumeEntry> list)
  {
    volumes = list;
    Rebuild();
  }

  /// <summary>
  /// Theme colours are baked into the history runs when cards are built, so a theme change needs a
  /// full rebuild.
  /// </summary>
  internal void ApplyTheme() => Rebuild();

  internal void FocusFirst()
  {
    // Focus is skipped while busy, because the card buttons are disabled then.
    if (!AppState.Session.Busy)
      firstButton?.Focus(FocusState.Programmatic);
  }

  internal void ShowError(string title, string message)
  {
    ErrorBar.Title = title;
    ErrorBar.Message = message;
    ErrorBar.IsOpen = true;
  }

  /// <summary>
  /// Builds a card per disk and folder, plus the choose-folder card.
  /// The busy state is patched in place afterwards by UpdateProgress.
  /// </summary>
  void Rebuild()
  {
    if (Host is null) return;
    int units = ScanSession.UnitsOf(AppState.Settings);
    var theme = Host.MapTheme;
    var disks = new List<UIElement>();
    var folders = new List<UIElement>();
    // Cleared so that Card's ??= picks up the first button of this build, not a stale one.
    firstButton = null;
    bool anyDisk = false;

    foreach (var v in volumes)
    {
      // Only the first non-folder entry gets the accent style. For example, volumes [folder A,
      // disk C, disk D] give C the accent, not D.
      bool primary = !anyDisk && !v.Folder;
      anyDisk |= primary;
      (v.Folder ? folders : disks).Add(Card(v, units, theme, primary));
    }
    // The choose-folder card always comes last, so the folder list is never empty.
    folders.Add(ChooseFolderCard());

    DiskList.ItemsSource = disks;
    FolderList.ItemsSource = folders;
    UpdateProgress();
  }

  static TextBlock Text(string text, string style, bool secondary = false)
  {
    var tb = new TextBlock
    {
      Text = text,
      Style = (Style)Application.Current.Resources[style],
      TextWrapping = TextWrapping.NoWrap,
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    if (secondary)
      tb.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
    return tb;
  }

  static Border CardFrame(UIElement content) => new()
  {
    VerticalAlignment = VerticalAlignment.Stretch,
    Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"],
    BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
    BorderThickness = new(1),
    CornerRadius = (CornerRadius)Application.Current.Resources["ControlCornerRadius"],
    Padding = new(16),
    Child = content,
  };

  UIElement Card(VolumeEntry v, int units, SmTheme theme, bool accent)
  {
    var grid = new Grid { ColumnSpacing = 16 };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    var icon = new FontIcon
    {
      Glyph = v.Folder ? "\uE8B7" : "\uEDA2",
      FontSize = 32,
      VerticalAlignment = VerticalAlignment.Top,
    };
    // The icon is kept out of the automation tree; the label text carries the meaning.
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(icon, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    grid.Children.Add(icon);

    var stack = new StackPanel { Spacing = 4 };
    Grid.SetColumn(stack, 1);
    grid.Children.Add(stack);

    stack.Children.Add(Text(v.Label, "BodyLargeTextBlockStyle"));

    // Computed once and used both for the visible text and for the button's automation name.
    string capacity = Format.CapacityLine(v.Capacity, v.FreeBytes, units);

    if (v.Folder)
    {
      var path = Text(v.Path, "CaptionTextBlockStyle", true);
      path.FontFamily = (FontFamily)Application.Current.Resources["PlexMono"];
      path.TextTrimming = TextTrimming.CharacterEllipsis;
      stack.Children.Add(path);
      stack.Children.Add(Text("Folder", "CaptionTextBlockStyle", true));
    }
    else
    {
      string kind = v.Kind switch
      {
        Sm.VolumeInternal => "Internal",
        Sm.VolumeExternal => "Fixed disk",
        Sm.VolumeRemovable => "Removable",
        Sm.VolumeNetwork => "Network",
        _ => "Disk",
      };
      stack.Children.Add(Text(v.Capacity > 0 ? $"{kind} · {Format.Size(v.Capacity, units, false)}" : kind, "CaptionTextBlockStyle", true));
      // The bar runs on a 0 to 1000 scale. Capacity 500 and free 125 give 1000 × 375 / 500 = 750.
      // Capacity must be positive to avoid dividing by zero, and a negative FreeBytes skips the
      // bar.
      if (v.Capacity > 0 && v.FreeBytes >= 0)
      {
        stack.Children.Add(new ProgressBar
        {
          Minimum = 0,
          Maximum = 1000,
          Value = 1000.0 * (v.Capacity - v.FreeBytes) / v.Capacity,
          Margin = new(0, 4, 0, 4),
          IsHitTestVisible = false,
        });
        // ^1 is the bar just added, so its automation name can be set.
        var bar = stack.Children[^1];
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(bar, "Used space");
      }
      if (capacity.Length > 0)
        stack.Children.Add(Text(capacity, "CaptionTextBlockStyle", true));
    }

    var (line, narrator) = Format.HistoryLine(v.History, units);
    var history = new TextBlock
    {
      Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
      TextTrimming = TextTrimming.CharacterEllipsis,
      Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
    };

    // In high-contrast mode the marker uses a fixed system colour instead of the colour derived
    // from the history delta.
    if (line.Length > 0)
    {
      // The marker carries the meaning in text, not colour.
      history.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
      {
        Text = line,
        FontFamily = (FontFamily)Application.Current.Resources["PlexMonoMedium"],
        Foreground = new SolidColorBrush(Host!.HighContrast ? MapThemes.ToColor(MapThemes.Sys(8)) : MapThemes.DeltaColor(in theme, v.History.Delta)),
      });
      history.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " });
    }
    history.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = narrator });
    stack.Children.Add(history);

    var button = new Button
    {
      Content = v.History.SurveyCount > 0 ? "Survey again" : "Survey",
      Margin = new(0, 8, 0, 0),
      IsEnabled = !AppState.Session.Busy,
    };
    if (accent)
      button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
    // Screen readers hear the action, the label and the capacity line, such as "Survey: <label>,
    // <capacity>". The capacity part is dropped when the line is empty.
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,
      $"{button.Content}: {v.Label}" + (capacity.Length > 0 ? ", " + capacity : ""));
    // The lambda captures this entry, so a later Rebuild with a new list does not change what an
    // old button starts.
    button.Click += (_, _) => Host?.StartScan(v);
    stack.Children.Add(button);

    firstButton ??= button;
    // The stack must stay the grid's second child; SetButtonsEnabled finds the buttons by that
    // position.
    return CardFrame(grid);
  }

  UIElement ChooseFolderCard()
  {
    // Uses the same Border, Grid and second-child StackPanel layout as Card, so SetButtonsEnabled
    // can reach this button too.
    var grid = new Grid { ColumnSpacing = 16 };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    var icon = new FontIcon { Glyph = "\uE8B7", FontSize = 32, VerticalAlignment = VerticalAlignment.Top };
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(icon, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    grid.Children.Add(icon);

    var stack = new StackPanel { Spacing = 4 };
    Grid.SetColumn(stack, 1);
    grid.Children.Add(stack);

    stack.Children.Add(Text("A folder", "BodyLargeTextBlockStyle"));
    stack.Children.Add(Text("Or drop one on this window", "CaptionTextBlockStyle", true));
    var hint = Text("Useful for a project or a shared drive. Folder surveys are kept too, so you can compare them later.", "CaptionTextBlockStyle", true);
    hint.TextWrapping = TextWrapping.Wrap;
    hint.TextTrimming = TextTrimming.None;
    stack.Children.Add(hint);

    var button = new Button { Content = "Choose folder…", Margin = new(0, 8, 0, 0), IsEnabled = !AppState.Session.Busy };
    ToolTipService.SetToolTip(button, "Choose a folder to survey (Ctrl+O)");
    button.Click += (_, _) => Host?.ChooseFolder();
    stack.Children.Add(button);

    return CardFrame(grid);
  }

  /// <summary>
  /// The surveying card and the enabled states of the cards.
  /// </summary>
  internal void UpdateProgress()
  {
    var session = AppState.Session;
    bool busy = session.Busy;
    ScanCard.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

    // Cards are only touched when ItemsSource is the List<UIElement> that Rebuild assigns.
    foreach (var repeater in new[] { DiskList, FolderList })
      if (repeater.ItemsSource is List<UIElement> items)
        foreach (var card in items)
          SetButtonsEnabled(card, !busy);

    // When idle, the progress card is collapsed and its text is left as it was.
    if (!busy)
      return;

    int units = ScanSession.UnitsOf(AppState.Settings);
    ScanTitle.Text = (session.Phase == Phase.Finishing ? "Saving the survey of " : "Surveying ") + session.ScanLabel;
    ScanBytes.Text = Format.Size(session.Progress.Allocated, units, false);
    ScanCounts.Text = Format.ProgressCounts(session.Progress);
    // The current path is blanked while the survey is being saved.
    ScanPath.Text = session.Phase == Phase.Finishing ? "" : session.CurrentPath;

    // Progress moves from "how much space we have found so far" towards
    // "how much space this disk has used".
    if (session.ScanUsed > 0)
    {
      ScanProgress.IsIndeterminate = false;
      ScanProgress.Maximum = 1000;
      // Allocated 300 against ScanUsed 1200 gives 250. The Math.Min keeps the bar at 1000 when
      // more space is found than the disk reported as used.
      ScanProgress.Value = Math.Min(1000, 1000.0 * session.Progress.Allocated / session.ScanUsed);
    }
    else
    {
      ScanProgress.IsIndeterminate = true;
    }

    // Stopping is allowed only while scanning. Map-so-far also waits until no snapshot is already
    // running.
    StopButton.IsEnabled = session.Phase == Phase.Scanning;
    MapSoFarButton.IsEnabled = session.Phase == Phase.Scanning && !session.SnapshotRunning;
    // Any error shown earlier is closed once a survey is running.
    ErrorBar.IsOpen = false;
  }

  static void SetButtonsEnabled(UIElement card, bool enabled)
  {
    // Anything that is not a Border whose Grid has at least two children, the second being a
    // StackPanel, is left untouched.
    if (card is not Border { Child: Grid { Children.Count: > 1 } g } || g.Children[1] is not StackPanel stack)
      return;
    foreach (var child in stack.Children)
      if (child is Button b)
        b.IsEnabled = enabled;
  }
}
