/*
 * Builds a settings screen as one vertical list in Body, with a heading per section followed by
 * cards in the order the constructor creates them. Section records which section is being built,
 * so Card can remember that section's first focusable control for ScrollTo. Each toggle and choice
 * registers a sync delegate that copies its value from AppSettings into the control. Refresh runs
 * these syncs with loading set, so the change events they raise are ignored. User edits go through
 * Change, which edits AppState.Settings, saves, and tells Host. Refresh does nothing until Host is
 * set.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Controls;
using SpaceMap.Interop;
using SpaceMap.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceMap.Pages;

/// <summary>
/// The settings screen: one card per setting, in the sections a script can open.
/// Every change is saved and applied at once; there is no OK button.
/// </summary>
public sealed partial class SettingsPage : UserControl
{
    /// <summary>
    /// While null, Refresh returns at once and the add-folder button picks nothing.
    /// </summary>
    internal MainWindow? Host { get; set; }

    /// <summary>
    /// The cards are built once and only re-read here, so a change (which comes back through
    /// Refresh) never rebuilds the control that has focus.
    /// </summary>
    readonly List<Action<AppSettings>> syncs = new();
    /// <summary>
    /// Maps a section name to its heading, which ScrollTo uses to find the vertical offset.
    /// </summary>
    readonly Dictionary<string, TextBlock> headings = new();
    /// <summary>
    /// Maps a section name to the first Control carded under it; TryAdd keeps the earliest one.
    /// </summary>
    readonly Dictionary<string, Control> firsts = new();
    /// <summary>
    /// Holds one row per skipped folder; ShowSkipFolders rebuilds it, and addSkip sits under it in
    /// the same card.
    /// </summary>
    readonly StackPanel skipRows = new() { Spacing = 8 };
    readonly Button addSkip = new() { Content = "Add folder…" };
    readonly StackPanel guideRows = new() { Spacing = 4 };
    /// <summary>
    /// Kept so Refresh can rewrite its description with the store's survey count and size.
    /// </summary>
    readonly SettingsCard storeCard;
    /// <summary>
    /// Null until the first Refresh, which reads the guide rules once and reuses the list after
    /// that.
    /// </summary>
    List<(string Kind, string How, int Verdict, bool Developer)>? rules;
    /// <summary>
    /// Non-null only while the clear-history dialog is showing.
    /// </summary>
    ContentDialog? dialog;
    /// <summary>
    /// The section name that Card files controls under in firsts; Section sets it.
    /// </summary>
    string building = "";
    /// <summary>
    /// True only while Refresh runs the syncs, so Change ignores the events they raise.
    /// </summary>
    bool loading;

    public SettingsPage()
    {
        InitializeComponent();

        Section("appearance", "Appearance");
        // Each option pairs a stored value with the label shown; the combo box lists labels only,
        // and the value is looked up by index.
        Choice("textSize", "Text size", "", "\uE8D2", [("small", "Small"), ("medium", "Medium"), ("large", "Large")],
            s => s.TextSize, (s, v) => s.TextSize = v);
        Choice("density", "Density", "How much room lists and panels take", "\uE80A",
            [("comfortable", "Comfortable"), ("compact", "Compact")], s => s.Density, (s, v) => s.Density = v);
        Toggle("showLabels", "Show labels", "Folder names on the map", "\uE8EC", s => s.ShowLabels, (s, v) => s.ShowLabels = v);
        Toggle("showGuideMarkers", "Show field guide markers", "An ⓘ on folders the field guide knows", "\uE946",
            s => s.ShowGuideMarkers, (s, v) => s.ShowGuideMarkers = v);
        Choice("units", "Units", "", "\uE8EF", [("gb", "GB (1,000 MB)"), ("gib", "GiB (1,024 MiB)")],
            s => s.Units, (s, v) => s.Units = v);
        Choice("sizeMode", "Sizes", "", "\uEDA2",
            [("allocated", "Space on disk"), ("logical", "File size")], s => s.SizeMode, (s, v) => s.SizeMode = v);

        Section("scanning", "Scanning");
        Toggle("stayOnDevice", "Stay on one disk", "Don't follow folders that lead to another disk or a network share",
            "\uEDA2", s => s.StayOnDevice, (s, v) => s.StayOnDevice = v);
        Toggle("countHardLinksOnce", "Count hard links once", "A file with several names takes its space once", "\uE71B",
            s => s.CountHardLinksOnce, (s, v) => s.CountHardLinksOnce = v);
        var skip = new StackPanel { Spacing = 8 };
        skip.Children.Add(skipRows);
        skip.Children.Add(addSkip);
        addSkip.Click += async (_, _) =>
        {
            // SamePath stops the same folder being added twice; a cancelled pick gives null and
            // changes nothing.
            string? path = Host is null ? null : await Host.PickFolder("Skip");
            if (path != null && !AppState.Settings!.SkipFolders.Any(f => AppSettings.SamePath(f, path)))
                Change(s => s.SkipFolders.Add(path));
        };
        Card("Skip folders", "Left out of every survey", "\uE8B7", skip, below: true);
        // Registered as a sync, so each Refresh rebuilds the rows from the saved list.
        syncs.Add(ShowSkipFolders);

        Section("history", "History");
        Choice("keepSurveysFor", "Keep surveys for", "Older ones are deleted; the last two of each disk stay", "\uE81C",
            [("fourWeeks", "4 weeks"), ("twelveWeeks", "12 weeks"), ("oneYear", "1 year"), ("forever", "Forever")],
            s => s.KeepSurveysFor, (s, v) => s.KeepSurveysFor = v);
        Choice("autoSurvey", "Survey automatically", "", "\uE787", [("off", "Off"), ("daily", "Every day"), ("weekly", "Every week")],
            s => s.AutoSurvey, (s, v) => s.AutoSurvey = v);
        Choice("compareWith", "Compare with", "The survey that Show changes measures from", "\uE8AB",
            [("previous", "The previous survey"), ("oneWeekAgo", "One a week old"), ("askEachTime", "Ask each time")],
            s => s.CompareWith, (s, v) => s.CompareWith = v);
        Toggle("notifyFastGrowth", "Tell me when a disk fills fast", "", "\uEA8F",
            s => s.NotifyFastGrowth, (s, v) => s.NotifyFastGrowth = v);
        var clear = new Button { Content = "Clear history" };
        clear.Click += (_, _) => AskClearHistory();
        storeCard = Card("Saved surveys", "", "\uE74D", clear);

        Section("guide", "Field guide");
        Toggle("includeDeveloperFolders", "Include developer folders", "Build outputs and package folders such as node_modules",
            "\uE943", s => s.IncludeDeveloperFolders, (s, v) => s.IncludeDeveloperFolders = v);
        // Rule rows go straight into Body, not into a card; Refresh fills them.
        Body.Children.Add(guideRows);

        Section("deleting", "Deleting");
        Choice("deleteMode", "Clearing", "What Clear does with marked folders", "\uE74D",
            [("trash", "Move to the Recycle Bin"), ("deleteNow", "Delete for good")], s => s.DeleteMode, (s, v) => s.DeleteMode = v);
        Toggle("askBeforeClearing", "Ask before clearing", "", "\uE7BA",
            s => s.AskBeforeClearing, (s, v) => s.AskBeforeClearing = v);

        Section("privacy", "Privacy");
        Toggle("sendCrashReports", "Send crash reports", "A crash report is written next to the log file", "\uE72E",
            s => s.SendCrashReports, (s, v) => s.SendCrashReports = v);

        Section("about", "About");
        // Packed as major in the bits above 16, minor in the next 8 and patch in the low 8, so
        // 0x00010203 shows as 1.2.3.
        uint core = Native.Version();
        // ToString(3) gives major.minor.build; an assembly without a version shows an empty value.
        Info("SpaceMap", typeof(SettingsPage).Assembly.GetName().Version?.ToString(3) ?? "");
        Info("spacemap core", $"{core >> 16}.{(core >> 8) & 0xFF}.{core & 0xFF}");
        Info("Log file", AppState.LogPath);
        Info("Settings file", AppState.SettingsPath);
    }

    internal bool DialogOpen => dialog != null;

    /// <summary>
    /// Hiding the dialog makes ShowAsync return a non-Primary result, so AskClearHistory clears
    /// nothing.
    /// </summary>
    internal void CloseDialog() => dialog?.Hide();

    /// <summary>
    /// Refresh runs first, so the controls show current values before the view scrolls to them.
    /// </summary>
    internal void Open(string section)
    {
        Refresh();
        ScrollTo(section);
    }

    /// <summary>
    /// An empty section focuses the first appearance control, but no heading is registered under
    /// "", so y stays 0 and the view goes to the top. An unknown name focuses nothing and also
    /// scrolls to the top.
    /// </summary>
    internal void ScrollTo(string section)
    {
        // Focus goes first, so its own bring-into-view cannot undo the scroll below.
        if (firsts.TryGetValue(section.Length > 0 ? section : "appearance", out var first))
            first.Focus(FocusState.Programmatic);
        // The page may have only just been made visible: lay it out so the heading has a place.
        UpdateLayout();
        // The heading's top relative to Body is the offset to scroll to, because Body fills the
        // scroller's content.
        double y = headings.TryGetValue(section, out var heading)
            ? heading.TransformToVisual(Body).TransformPoint(default).Y : 0;
        // Passing true jumps straight to the offset without animating.
        Scroller.ChangeView(null, y, null, true);
    }

    internal void Refresh()
    {
        var settings = AppState.Settings;
        if (Host is null || settings is null)
            return;
        loading = true;
        foreach (var sync in syncs)
            sync(settings);
        loading = false;

        // StoreStats reports false when the store is closed; otherwise one survey of 2 MB reads as
        // "1 survey · " followed by the formatted size in the chosen units.
        storeCard.Description = AppState.Session.StoreStats(out long count, out long bytes)
            ? $"{Format.Count(count)} {(count == 1 ? "survey" : "surveys")} · {Format.Size(bytes, ScanSession.UnitsOf(settings))}"
            : "The survey store is not open";

        // The chips take the map theme's colours, so they are made again on every theme change.
        rules ??= ReadRules();
        // Clearing first stops rows piling up across calls; an empty rule list is cached too, so
        // reading it is not retried.
        guideRows.Children.Clear();
        foreach (var rule in rules)
        {
            var chip = MainPage.VerdictChip(rule.Verdict, Host.MainVerdicts(rule.Verdict));
            // Developer rules apply only while developer folders are included.
            guideRows.Children.Add(new SettingsCard
            {
                Header = rule.Kind,
                Description = rule.How,
                Control = chip,
                IsEnabled = !rule.Developer || settings.IncludeDeveloperFolders,
            });
        }
    }

    /// <summary>
    /// Headings are added to Body at call time, so the constructor's call order is the page order;
    /// a repeated name would point headings at the later one.
    /// </summary>
    void Section(string name, string title)
    {
        var heading = new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            Margin = new Thickness(0, 24, 0, 4),
        };
        // Level 2 lets screen reader users jump between sections.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        Body.Children.Add(heading);
        headings[name] = heading;
        building = name;
    }

    SettingsCard Card(string header, string description, string glyph, UIElement control, bool below = false)
    {
        // ContentBelow and Header are set before Control, which reads both.
        var card = new SettingsCard { Header = header, Description = description, Glyph = glyph, ContentBelow = below, Control = control };
        // Only Control instances count; the TextBlocks from Info and the skip-folder StackPanel do
        // not, so the About section has nothing to focus.
        if (control is Control c)
            firsts.TryAdd(building, c);
        Body.Children.Add(card);
        return card;
    }

    void Toggle(string key, string header, string description, string glyph, Func<AppSettings, bool> get, Action<AppSettings, bool> set)
    {
        var toggle = new ToggleSwitch();
        AutomationProperties.SetAutomationId(toggle, key);
        // Setting IsOn from a sync also raises Toggled; Change drops that while loading is set.
        toggle.Toggled += (_, _) => Change(s => set(s, toggle.IsOn));
        syncs.Add(s => toggle.IsOn = get(s));
        Card(header, description, glyph, toggle);
    }

    void Choice(string key, string header, string description, string glyph, (string Value, string Label)[] options,
        Func<AppSettings, string> get, Action<AppSettings, string> set)
    {
        var box = new ComboBox { ItemsSource = options.Select(o => o.Label).ToList(), MinWidth = 200 };
        AutomationProperties.SetAutomationId(box, key);
        box.SelectionChanged += (_, _) =>
        {
            // The index is -1 when no option matches the stored value, and nothing is saved then.
            if (box.SelectedIndex >= 0)
                Change(s => set(s, options[box.SelectedIndex].Value));
        };
        // A stored "medium" among small, medium and large gives index 1, which shows "Medium"; an
        // unknown string clears the selection.
        syncs.Add(s => box.SelectedIndex = Array.FindIndex(options, o => o.Value == get(s)));
        Card(header, description, glyph, box);
    }

    void Info(string header, string text)
    {
        var value = new TextBlock
        {
            Text = text,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = MainPage.Mono,
        };
        // Named by its own text first, or the card would name it by the header and hide the value.
        AutomationProperties.SetName(value, text);
        // Values longer than 24 characters, such as most file paths, go below the header so they
        // have room to wrap.
        Card(header, "", "", value, below: text.Length > 24);
    }

    /// <summary>
    /// The edit, the save and the host notice run in that order, so the host sees settings that are
    /// already saved.
    /// </summary>
    void Change(Action<AppSettings> edit)
    {
        // Refresh setting the controls raises their change events too; those change nothing.
        if (loading || AppState.Settings is null)
            return;
        edit(AppState.Settings);
        AppState.SaveSettings();
        Host?.OnSettingsChanged();
    }

    void ShowSkipFolders(AppSettings settings)
    {
        // The remove button that had focus goes with its row, so focus moves to the add button.
        bool hadFocus = skipRows.Children.Count > 0 && XamlRoot != null
            && FocusManager.GetFocusedElement(XamlRoot) is Button { Tag: "remove" };
        skipRows.Children.Clear();
        foreach (var path in settings.SkipFolders)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = path,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = MainPage.Mono,
            });
            var remove = new Button { Content = "Remove", Tag = "remove" };
            AutomationProperties.SetName(remove, "Remove " + path);
            // The lambda keeps this row's path; List.Remove takes out the first equal string.
            remove.Click += (_, _) => Change(s => s.SkipFolders.Remove(path));
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            skipRows.Children.Add(row);
        }
        if (hadFocus)
            addSkip.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// async void, so the caller does not wait for the answer; any later work happens after the
    /// dialog closes.
    /// </summary>
    async void AskClearHistory()
    {
        // One dialog at a time: a second click while it shows does nothing.
        if (dialog != null)
            return;
        dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Clear survey history?",
            Content = "Every saved survey is deleted, so there is nothing to compare with until the next ones.",
            PrimaryButtonText = "Clear history",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        var result = await dialog.ShowAsync();
        // Cleared before the result is checked, so a cancelled dialog can be opened again.
        dialog = null;
        if (result != ContentDialogResult.Primary)
            return;
        // After the store is emptied, Refresh updates the saved-survey count and the host reloads
        // its volumes.
        AppState.Session.StoreClear();
        Refresh();
        Host?.RefreshVolumes();
    }

    /// <summary>
    /// Uses the usual two-call pattern: one call with no buffer gets the rule count, then a second
    /// call fills an array of that size.
    /// </summary>
    static unsafe List<(string Kind, string How, int Verdict, bool Developer)> ReadRules()
    {
        var list = new List<(string, string, int, bool)>();
        nint guide = Native.GuideCreate("windows", Log.HomeDir(), 1);
        // A zero handle means the guide could not be made; the warning is logged and the page
        // shows no rule rows.
        if (guide == 0)
        {
            Log.Warn($"field guide unavailable: {NativeStrings.LastError()}");
            return list;
        }
        // Math.Max turns a negative count into an empty array instead of an exception.
        var rows = new SmGuideRuleInfo[Math.Max(0, Native.GuideRules(guide, null, 0))];
        int n;
        // fixed pins the array so the native call can write into it.
        fixed (SmGuideRuleInfo* p = rows)
            n = Native.GuideRules(guide, p, rows.Length);
        // The handle is freed as soon as the rows are copied, before their strings are read.
        Native.GuideFree(guide);
        // Math.Min keeps the loop inside the array if the second call reports more rows than the
        // first.
        for (int i = 0; i < Math.Min(n, rows.Length); i++)
        {
            var r = rows[i];
            list.Add((NativeStrings.Fixed(r.Kind, 128), NativeStrings.Fixed(r.How, 1024), r.Verdict, r.Developer != 0));
        }
        return list;
    }
}
