/*
 * Lets the user mark map items for clearing, read a node's field guide entry, and clear the marked
 * items by moving them to the Recycle Bin or deleting them. The marks live in the core's clearing
 * handle on the current Outcome. Every change goes through Native, then GuideShown rebuilds the
 * tray from what the core reports and RibbonUpdate refreshes the commands. The clearing flag
 * blocks marks, unmarks and a second Clear while a run is under way. Each dialog compares Outcome
 * with the one it started with, so an answer given after the map changed is dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Interop;
using SpaceMap.Models;
using Windows.System;

namespace SpaceMap.Pages;

// The field guide and clearing: the guide dialog, marks, the tray and the Clear command.
public sealed partial class MainPage
{
    internal static string TrashName => "Recycle Bin";

    // What the tray says besides the marks, for the outcome it was said of: the last refused
    // mark, and the rows of the last Clear with their results.
    Outcome? trayOf;
    /// <summary>
    /// Empty after a successful mark, an unmark or a Clear; otherwise it holds the core's reason
    /// for the last refusal.
    /// </summary>
    string refusal = "";
    /// <summary>
    /// Built with no unmark action, so these rows offer no working unmark button.
    /// </summary>
    List<TrayItem> clearedRows = [];

    partial void GuideInit()
    {
        TrayHost.Spacing = 8;
        // M and Del, as the welcome promises; like Ctrl+D, never behind the welcome or a dialog.
        foreach (var (key, act) in new (VirtualKey, Action)[] { (VirtualKey.M, MarkSelected), (VirtualKey.Delete, ClearMarked) })
        {
            var accel = new KeyboardAccelerator { Key = key };
            accel.Invoked += (_, e) =>
            {
                // In these states the accelerator is left unhandled, so the key goes on to
                // whatever else would take it.
                if (Outcome == null || Host?.WelcomeOpen == true || DialogOpen) return;
                e.Handled = true;
                act();
            };
            KeyboardAccelerators.Add(accel);
        }
    }

    partial void GuideContextItems(MenuFlyout menu, int node)
    {
        // While a run is under way, target is 0, which enables neither Mark nor Unmark.
        int target = clearing ? 0 : Target(node);
        Item(menu, "Mark for clearing", target == 1, () => Mark(node));
        Item(menu, "Unmark", target == 2, () => Unmark(node));
        Item(menu, "Field guide", EntryOf(node) != null, () => OpenGuide(node));
    }

    static void Item(MenuFlyout menu, string text, bool enabled, Action act)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        item.Click += (_, _) => act();
        menu.Items.Add(item);
    }

    partial void GuideMarker(int node) => OpenGuide(node);

    // ----- The field guide

    internal void OpenGuideDialog() => OpenGuide(selected);

    // The field guide's entry for a node, as text; null when it has none.
    unsafe (string Kind, int Verdict, string How, string ActionId, string Action)? EntryOf(int node)
    {
        SmGuideRuleInfo r;
        // Null when there is no Outcome, the Outcome has no marks, the node is negative (nothing
        // selected), or the core has no rule for the node.
        if (Outcome is not { Marks: not 0 } o || node < 0 || Native.MarksRuleOf(o.Marks, node, &r) != 0) return null;
        return (NativeStrings.Fixed(r.Kind, 128), r.Verdict, NativeStrings.Fixed(r.How, 1024),
            NativeStrings.Fixed(r.ActionId, 32), NativeStrings.Fixed(r.ActionLabel, 64));
    }

    async void OpenGuide(int node)
    {
        // Captured before the await, so the answer can be checked against the map the dialog was
        // opened for.
        var o = Outcome;
        if (o == null || EntryOf(node) is not { } entry)
        {
            Log.Warn("guide: the selection has no field guide entry");
            return;
        }
        var body = new StackPanel { Spacing = 12 };
        // A path longer than 60 characters is shortened in the middle.
        body.Children.Add(new TextBlock { Text = TextRules.MiddleEllipsis(o.PathOf(node), 60), FontFamily = Mono });
        body.Children.Add(VerdictChip(entry.Verdict, VerdictColors(entry.Verdict)));
        body.Children.Add(new TextBlock { Text = entry.How, TextWrapping = TextWrapping.Wrap });
        // A "trash" action is SpaceMap's own: marking the folder. Others are done elsewhere.
        bool canMark = entry.ActionId == "trash" && !clearing && Target(node) == 1;
        // When the dialog can mark, its primary button carries the action, so the action text is
        // left out.
        if (!canMark && entry.Action.Length > 0)
            body.Children.Add(new TextBlock { Text = entry.Action, Style = TextStyle("BodyStrongTextBlockStyle") });
        Log.Info("guide: " + entry.Kind + " for " + o.RelativePathOf(node));
        var answer = await ShowDialog(new ContentDialog
        {
            Title = entry.Kind,
            Content = body,
            PrimaryButtonText = canMark ? "Mark for clearing" : "",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        });
        // A rescan while the dialog was open replaces Outcome, and the answer is then dropped.
        if (answer == ContentDialogResult.Primary && Outcome == o) Mark(node);
    }

    /// <summary>A verdict's words on its chip, in the colours VerdictColors gives.</summary>
    internal static Border VerdictChip(int verdict, (Brush Background, Brush Text, Brush Border) colors) => new()
    {
        Background = colors.Background,
        BorderBrush = colors.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = TextRules.VerdictLabel(verdict), Foreground = colors.Text },
    };

    internal (Brush, Brush, Brush) VerdictColors(int verdict)
    {
        // Any verdict other than safe and review gets the keep colours.
        var (background, text) = verdict switch
        {
            Sm.VerdictSafe => (theme.VerdictSafeBg, theme.VerdictSafeFg),
            Sm.VerdictReview => (theme.VerdictReviewBg, theme.VerdictReviewFg),
            _ => (theme.VerdictKeepBg, theme.VerdictKeepFg),
        };
        // The border uses the same colour as the text.
        return (Brush(background), Brush(text), Brush(text));
    }

    // ----- Marks

    // 1: the node may be marked, 2: it is marked, 0: neither (the core's word).
    int Target(int node) =>
        Outcome is { Clearing: not 0 } o && node >= 0 ? Native.ClearingTarget(o.Clearing, node) : 0;

    /// <summary>
    /// Takes a path relative to the map's root; NodeOf returns a negative node when the path is not
    /// in the tree.
    /// </summary>
    internal void MarkPath(string rootRelativePath)
    {
        int node = NodeOf(rootRelativePath);
        if (node < 0) Log.Error("mark: no " + rootRelativePath + " in this map");
        else Mark(node);
    }

    internal void MarkSelected()
    {
        if (selected < 0) Log.Warn("mark: nothing is selected");
        else Mark(selected);
    }

    internal void UnmarkSelected()
    {
        // Only a marked node is unmarked; anything else, including no selection (Target returns 0
        // for a negative node), is ignored without a log line.
        if (Target(selected) == 2) Unmark(selected);
    }

    // A refusal comes with the core's reason, which the tray shows until the next mark.
    void Mark(int node)
    {
        var o = Outcome;
        // Does nothing when there is no Outcome, no clearing handle, or a Clear is running.
        if (o == null || o.Clearing == 0 || clearing) return;
        // A new refusal replaces the previous one, and a success clears it.
        refusal = Native.ClearingMark(o.Clearing, node) == 0 ? "" : NativeStrings.LastError();
        if (refusal.Length > 0) Log.Warn("mark refused: " + refusal);
        else Log.Info("mark: " + o.RelativePathOf(node));
        GuideShown();
        RibbonUpdate();
    }

    void Unmark(int node)
    {
        var o = Outcome;
        if (o == null || o.Clearing == 0 || clearing) return;
        // A failed unmark is only logged; the refusal text is cleared either way.
        if (Native.ClearingUnmark(o.Clearing, node) != 0) Log.Warn("unmark: " + NativeStrings.LastError());
        refusal = "";
        GuideShown();
        RibbonUpdate();
    }

    static unsafe List<MarkedInfo> Marked(Outcome o)
    {
        var list = new List<MarkedInfo>();
        // The call with no buffer returns the marked count; a negative result gives an empty
        // array.
        int n = o.Clearing == 0 ? 0 : Native.ClearingMarked(o.Clearing, null, 0);
        var rows = new SmMarkedItem[Math.Max(0, n)];
        fixed (SmMarkedItem* p = rows)
        {
            // n is clamped to the array, so a count that grew between the two calls cannot read
            // past it.
            n = Math.Min(rows.Length, Native.ClearingMarked(o.Clearing, p, rows.Length));
            for (int i = 0; i < n; i++)
                list.Add(new MarkedInfo(p[i].Id, NativeStrings.Fixed(p[i].Name, 256), NativeStrings.Fixed(p[i].Path, 1024),
                    p[i].Bytes, p[i].Verdict, NativeStrings.Fixed(p[i].Message, 256)));
        }
        return list;
    }

    // "3 folders", or "items" when a file is among them.
    static string Many(Outcome o, List<MarkedInfo> items) =>
        Format.Count(items.Count) + (items.All(i => o.IsDir(i.Id)) ? " folder" : " item") + (items.Count == 1 ? "" : "s");

    /// <summary>
    /// A null unmark gives a row that cannot be unmarked, as the cleared rows are.
    /// </summary>
    static TrayItem TrayRow(Outcome o, MarkedInfo info, string message, Action? unmark) => new()
    {
        Name = TextRules.MiddleEllipsis(info.Path, 32),
        Size = Format.Size(info.Bytes, o.Units),
        Message = message,
        AccessibleName = $"{info.Path}, {Format.Size(info.Bytes, o.Units)}, {message}",
        CanUnmark = unmark != null,
        Unmark = unmark,
    };

    // ----- Clearing

    internal async void ClearMarked()
    {
        var o = Outcome;
        // With no Outcome, or while a run is under way, the list is empty and the warning below is
        // logged.
        var items = o == null || clearing ? [] : Marked(o);
        if (items.Count == 0)
        {
            Log.Warn("clear: nothing is marked");
            return;
        }
        if (Settings.AskBeforeClearing)
        {
            // Any DeleteMode other than "trash" deletes for good.
            bool trash = Settings.DeleteMode == "trash";
            // o is not null here, because an empty list has already returned above.
            string what = Many(o!, items) + ", " + Format.Size(Native.ClearingMarkedBytes(o!.Clearing), o.Units);
            var body = new StackPanel { Spacing = 4 };
            body.Children.Add(new TextBlock
            {
                Text = trash ? $"{what} will be moved to the {TrashName}, where you can restore them."
                    : $"{what} will be deleted for good. They cannot be restored.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
            foreach (var i in items) body.Children.Add(new TextBlock { Text = TextRules.MiddleEllipsis(i.Path, 60), FontFamily = Mono });
            var answer = await ShowDialog(new ContentDialog
            {
                Title = trash ? $"Move to the {TrashName}?" : "Delete for good?",
                Content = body,
                PrimaryButtonText = trash ? "Move" : "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = trash ? ContentDialogButton.Primary : ContentDialogButton.Close,
            });
            // Cancel, closing the dialog, or a map replaced while it was open all stop here
            // without clearing.
            if (answer != ContentDialogResult.Primary || Outcome != o) return;
        }
        // With AskBeforeClearing off, the clear runs at once.
        AutomationClear();
    }

    internal unsafe void AutomationClear()
    {
        var o = Outcome;
        // The marks are read again, because they may have changed while the confirmation dialog
        // was open.
        var items = o == null || clearing ? [] : Marked(o);
        if (items.Count == 0)
        {
            Log.Warn("clear: nothing is marked");
            return;
        }
        bool trash = Settings.DeleteMode == "trash";
        // The run is synchronous, but the trash's own progress window pumps messages: no mark or
        // second Clear may slip in meanwhile.
        clearing = true;
        // RibbonUpdate runs with clearing already set, before the run starts.
        RibbonUpdate();
        SmClearResult[] results;
        // The finally block resets clearing even if the run throws, so marking is not left
        // blocked.
        try { results = ClearingRun.Run(items.Select(i => i.Path).ToArray(), trash); }
        finally { clearing = false; }
        var done = new List<MarkedInfo>();
        clearedRows = [];
        // results[i] is read for items[i], so the run's results are taken to be in the order of
        // the paths it was given.
        fixed (SmClearResult* r = results)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // A trashed or deleted item shows its result; any other outcome shows the core's
                // message.
                string result = r[i].Outcome switch
                {
                    Sm.ClearTrashed => "Moved to the " + TrashName,
                    Sm.ClearDeleted => "Deleted",
                    _ => "Not cleared: " + NativeStrings.Fixed(r[i].Message, 256),
                };
                // Only ClearFailed is logged and left out of done.
                if (r[i].Outcome == Sm.ClearFailed) Log.Warn("clear: " + items[i].Path + ": " + result);
                else done.Add(items[i]);
                // Every item leaves the marks: what failed can be marked again.
                Native.ClearingUnmark(o!.Clearing, items[i].Id);
                // Each cleared row records its result and has no unmark action.
                clearedRows.Add(TrayRow(o, items[i], result, null));
            }
        }
        // Example: 5 items marked and 2 failed leaves 3 in done, failed is 2, and the note gains
        // the could-not-be-cleared clause.
        int failed = items.Count - done.Count;
        // freed covers only what was cleared, summing each cleared item's bytes.
        string freed = Many(o!, done) + ", " + Format.Size(done.Sum(i => i.Bytes), o!.Units);
        o.LastClearNote = (trash ? $"Moved {freed}, to the {TrashName}" : $"Deleted {freed}, for good")
            + (failed > 0 ? $"; {Format.Count(failed)} could not be cleared" : "");
        Log.Info("clear: " + o.LastClearNote);
        refusal = "";
        GuideShown();
        RibbonUpdate();
    }

    // ----- The tray

    partial void GuideShown()
    {
        var o = Outcome;
        // A different Outcome, a new map or none, starts the tray afresh and drops the previous
        // refusal and cleared rows.
        if (trayOf != o)
        {
            trayOf = o;
            refusal = "";
            clearedRows = [];
        }
        // The tray is rebuilt from scratch each time, so it always shows the core's current marks.
        TrayHost.Children.Clear();
        var items = o == null ? [] : Marked(o);
        if (items.Count > 0)
        {
            TrayHost.Children.Add(new TextBlock
            {
                Text = $"{Many(o!, items)} marked · {Format.Size(Native.ClearingMarkedBytes(o!.Clearing), o.Units)}",
                Style = TextStyle("BodyStrongTextBlockStyle"),
            });
        }
        if (refusal.Length > 0)
            TrayHost.Children.Add(new TextBlock { Text = "Not marked: " + refusal, TextWrapping = TextWrapping.Wrap, Foreground = Brush(theme.Muted) });
        foreach (var info in items)
        {
            // Each row's unmark action unmarks its own node.
            int id = info.Id;
            TrayHost.Children.Add(Row(TrayRow(o!, info, info.Message, () => Unmark(id))));
        }
        if (items.Count > 0)
        {
            var clear = new Button { Content = "Clear", Style = TextStyle("AccentButtonStyle") };
            clear.Click += (_, _) => ClearMarked();
            TrayHost.Children.Add(clear);
        }
        // Cleared rows show only for the Outcome they were made for, under its LastClearNote.
        if (o != null && clearedRows.Count > 0)
        {
            TrayHost.Children.Add(new TextBlock { Text = o.LastClearNote, TextWrapping = TextWrapping.Wrap, Style = TextStyle("BodyStrongTextBlockStyle") });
            foreach (var row in clearedRows) TrayHost.Children.Add(Row(row));
            // The map still shows what was cleared until the disk is surveyed again.
            var rescan = new Button { Content = "Rescan to update the map" };
            rescan.Click += (_, _) => Host?.Rescan();
            TrayHost.Children.Add(rescan);
        }
        // Collapsed when there is nothing to show, so an empty tray takes no room.
        TrayHost.Visibility = TrayHost.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // CreateTrayRow leaves the unmark button without content.
    static Grid Row(TrayItem item)
    {
        var row = CreateTrayRow(item);
        foreach (var button in row.Children.OfType<Button>()) button.Content = new SymbolIcon(Symbol.Cancel);
        return row;
    }

    internal static FontFamily Mono => (FontFamily)Application.Current.Resources["PlexMono"];

    static Style TextStyle(string key) => (Style)Application.Current.Resources[key];
}
