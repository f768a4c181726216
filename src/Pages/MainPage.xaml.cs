/*
 * Runs the map screen around one surveyed tree, the Outcome, which may carry a diff against an
 * earlier survey. Whenever the native view exists, the page hands it the tree, diff, marks, theme
 * and options through Native calls. It keeps the path bar, the list, the side panel, the status
 * line and the scale note in step with the zoom root and the selection. Navigation ends in Zoomed,
 * which resets hover and selection and rebuilds what depends on the root. ShowOutcome swaps trees,
 * keeps the zoom by path and frees the old tree after its tween, and AfterPanels lets callers wait
 * for the next layout. Most state changes end in RibbonUpdate, so the ribbon follows the page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Controls;
using SpaceMap.Interop;
using SpaceMap.Models;
using Windows.System;

namespace SpaceMap.Pages;

/// <summary>
/// The map screen: the path bar, the map or the list, and the side panel that says what changed.
/// </summary>
public sealed partial class MainPage : UserControl
{
    /// <summary>
    /// Header captions, in the order of the heads buttons and of sortColumn.
    /// </summary>
    static readonly string[] Heads = ["Name", "Size", "Change", "Files"];
    // The list's fixed columns, as wide as ListHeader's in the XAML.
    static readonly double[] ListWidths = [110, 110, 90];

    /// <summary>
    /// Node id of the folder the map and the list show; 0 is the tree's root.
    /// </summary>
    int zoomRoot;
    /// <summary>
    /// The node under the pointer in the view, -1 for none.
    /// </summary>
    int hovered = -1;
    // The selected node, -1 for none: what the guide and the clearing act on.
    int selected = -1;
    // A Clear is running; the clearing part sets it.
    bool clearing;
    bool showChanges = true;
    /// <summary>
    /// Set when a scan ended early and left a partial map, which UpdateStatus then announces.
    /// </summary>
    bool stopped;
    /// <summary>
    /// False from ShowOutcome until the next layout pass; Ready requires it.
    /// </summary>
    bool settled = true;
    /// <summary>
    /// sortDir is 0 for the tree's own order, 1 for ascending, 2 for descending.
    /// </summary>
    int sortColumn, sortDir;
    readonly Button[] heads;
    // The open context menu: its items name nodes of the outcome it was opened on.
    MenuFlyout? menu;
    SmTheme theme;
    /// <summary>
    /// The dialog now showing; ShowDialog refuses a second one while this is set.
    /// </summary>
    ContentDialog? dialog;
    /// <summary>
    /// Completes at the first layout after the latest ShowOutcome. Continuations run
    /// asynchronously, so waiters do not run inside the LayoutUpdated handler that completes it.
    /// </summary>
    TaskCompletionSource panels = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // The first-level changes by name, for the list's change column at the top.
    readonly Dictionary<string, long> changes = new(StringComparer.OrdinalIgnoreCase);

    public MainPage()
    {
        InitializeComponent();
        // No outcome is pending yet, so AfterPanels runs its action at once.
        panels.SetResult();
        // The saved 3D choice counts only where the native 3D view is available.
        Map3D = Settings.Map3d && ThreeDAvailable;
        // The outcome may arrive before the view exists; once the view is created, it is handed
        // everything at once.
        Map.ViewCreated += PushAll;
        Map.ViewEvent += OnViewEvent;
        Map.SizeChanged += (_, _) => UpdateScale();
        PathBar.ItemClicked += (_, e) => { if (e.Item is Crumb c) ZoomToNode(c.Id); };
        Movers.ItemClick += (_, e) => { if (e.ClickedItem is MoverItem m) ZoomTo(m.Path); };
        heads = [SortName, SortSize, SortChange, SortFiles];
        for (int i = 0; i < heads.Length; i++)
        {
            int column = i;
            // Clicking the column already sorted ascending sorts it descending; any other click
            // sorts ascending. E.g. Size ascending, a click on Size gives (1, 2), and the next
            // click gives (1, 1) again.
            heads[i].Click += (_, _) => SetListSort(column, sortColumn == column && sortDir == 1 ? 2 : 1);
        }
        ListRows.SelectionChanged += (_, _) =>
            Select(ListRows.SelectedItem is FrameworkElement { Tag: int id } ? id : -1);
        // ZoomToNode ignores files and an empty selection.
        ListRows.DoubleTapped += (_, _) => ZoomToNode(selected);
        // Handled ones too: the ListView marks Enter handled before its KeyDown handlers run.
        ListRows.AddHandler(KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            // Enter opens the selected folder and Back goes up one level; other keys stay
            // unhandled.
            if (e.Key == VirtualKey.Enter) ZoomToNode(selected);
            else if (e.Key == VirtualKey.Back) ZoomOut();
            else return;
            e.Handled = true;
        }), true);
        // Ctrl+D, which the welcome promises; like MainWindow's keys, never behind the welcome.
        var toggle3D = new KeyboardAccelerator { Key = VirtualKey.D, Modifiers = VirtualKeyModifiers.Control };
        // Handled even when refused, so Ctrl+D does nothing else.
        toggle3D.Invoked += (_, e) =>
        {
            e.Handled = true;
            if (ThreeDAvailable && Outcome != null && Host?.WelcomeOpen != true) Set3D(!Map3D, true);
        };
        KeyboardAccelerators.Add(toggle3D);
        GuideInit();
        RibbonInit();
    }

    // The field guide and clearing part, and the ribbon part, plug in here.
    partial void GuideInit();
    partial void GuideShown();
    partial void GuideContextItems(MenuFlyout menu, int node);
    partial void GuideMarker(int node);
    partial void RibbonInit();
    partial void RibbonUpdate();

    /// <summary>
    /// Assumes the settings are loaded before the page is used.
    /// </summary>
    static AppSettings Settings => AppState.Settings!;

    internal MainWindow? Host { get; set; }
    internal Outcome? Outcome { get; private set; }
    /// <summary>
    /// A complete survey whose panels have been laid out since it was shown.
    /// </summary>
    internal bool Ready => Outcome is { Partial: false } && settled;
    internal Task PanelsSettled => panels.Task;
    internal MapHost Map => MapView;
    internal ViewMode Mode { get; private set; }
    internal bool Map3D { get; private set; }
    /// <summary>
    /// Asks the native side on each read.
    /// </summary>
    internal static bool ThreeDAvailable => Native.ViewThreeDAvailable() == 1;
    internal bool DialogOpen => dialog != null;
    internal int HoveredNode() => hovered;

    // ----- Showing a survey

    internal void ShowOutcome(Outcome o, bool inPlace, int tweenMs = 0)
    {
        var old = Outcome;
        // Only an in-place swap below the root keeps the zoom, and it keeps it as a path, e.g.
        // "Users/me/Videos".
        string keep = inPlace && old != null && zoomRoot > 0 ? old.RelativePathOf(zoomRoot) : "";
        Outcome = o;
        // Node ids of the old tree mean nothing in the new one.
        zoomRoot = keep.Length > 0 ? Math.Max(0, NodeOf(keep)) : 0;
        hovered = selected = -1;
        HoverText.Text = "";
        stopped = false;
        // The open menu's items name nodes of the old tree.
        menu?.Hide();
        // The view gets the new tree before the old outcome can be disposed.
        PushAll();
        // Showing the same outcome again must not dispose it.
        if (old != null && old != o) Retire(old, tweenMs);
        RebuildSide();
        GuideShown();
        UpdateStatus();
        settled = false;
        // A completed task is replaced, so new waiters wait for this outcome's layout; one still
        // pending is reused.
        if (panels.Task.IsCompleted) panels = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Removing first keeps the handler attached only once when ShowOutcome runs twice before a
        // layout.
        LayoutUpdated -= OnPanelsLaidOut;
        LayoutUpdated += OnPanelsLaidOut;
        Zoomed(zoomRoot);
    }

    // The view draws the old tree until it has the new one, and tweens from it for tweenMs more.
    static async void Retire(Outcome old, int tweenMs)
    {
        // The old outcome stays alive while the view tweens away from it.
        if (tweenMs > 0) await Task.Delay(tweenMs);
        old.Dispose();
    }

    void OnPanelsLaidOut(object? sender, object e)
    {
        // One-shot: it detaches itself at the first layout.
        LayoutUpdated -= OnPanelsLaidOut;
        settled = true;
        panels.TrySetResult();
    }

    internal async void AfterPanels(string what, Action then)
    {
        // When the panels are already settled, the action runs without waiting for a layout.
        await PanelsSettled;
        then();
        Log.Debug("ui: " + what + " after the panels were laid out");
    }

    internal void UpdateBusy()
    {
        UpdateStatus();
        RibbonUpdate();
    }

    internal void UpdatePartial()
    {
        // A hidden page does not refresh its status line.
        if (Visibility == Visibility.Visible) UpdateStatus();
    }

    // The scan stopped or failed: a partial map stays, marked as such.
    internal void MarkStopped()
    {
        // A complete outcome never counts as stopped, so no notice shows for it.
        stopped = Outcome is { Partial: true };
        UpdateStatus();
        GuideShown();
        RibbonUpdate();
    }

    void UpdateStatus()
    {
        var s = AppState.Session;
        // E.g. while finishing: "Saving the survey of " + label + " · " + counts; when idle, the
        // stopped notice or nothing.
        string text = s.Busy
            ? (s.Phase == Phase.Finishing ? "Saving the survey of " : "Surveying ") + s.ScanLabel
              + " · " + Format.ProgressCounts(s.Progress)
            : stopped ? "Stopped: the map shows only what was surveyed" : "";
        StatusText.Text = text;
        // An empty status collapses the line.
        StatusText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Release()
    {
        // The view is released before the outcome it draws is disposed.
        Map.Release();
        Outcome?.Dispose();
        Outcome = null;
    }

    // Everything the view shows, again: a new outcome, or a new view.
    unsafe void PushAll()
    {
        var v = Map.View;
        // Without a view nothing is pushed; ViewCreated calls this again once one exists.
        if (v == 0) return;
        var o = Outcome;
        // Passes 0 for each handle the outcome lacks, or for all of them with no outcome.
        Native.ViewSetTree(v, o?.Tree ?? 0);
        Native.ViewSetDiff(v, o?.Diff ?? 0);
        Native.ViewSetMarks(v, o?.Marks ?? 0);
        // A local copy, because the address of a field of a managed object cannot be taken without
        // pinning.
        var t = theme;
        Native.ViewSetTheme(v, &t);
        PushOptions();
        // Moves the view to the page's zoom root when that is below the root.
        if (zoomRoot > 0) Native.ViewZoomTo(v, zoomRoot);
    }

    unsafe void PushOptions()
    {
        if (Map.View == 0) return;
        var s = Settings;
        // Changes are drawn only when they are wanted and a diff exists.
        var options = new SmViewOptions
        {
            ShowChanges = showChanges && Outcome is { Diff: not 0 } ? 1 : 0,
            ShowLabels = s.ShowLabels ? 1 : 0,
            ShowMarkers = s.ShowGuideMarkers ? 1 : 0,
            Units = ScanSession.UnitsOf(s),
            Mode = ScanSession.ModeOf(s),
            TextScale = AppSettings.TextScaleOf(s.TextSize),
            // 3D turns any map into blocks whose height is their size.
            Kind = Map3D ? Sm.ViewRelief : Mode == ViewMode.List ? Sm.ViewBlocks : (int)Mode,
        };
        Native.ViewSetOptions(Map.View, &options);
    }

    // ----- Views and navigation

    internal bool SetView(ViewMode mode)
    {
        // A map with room but no view: the renderer failed, and only the list is left.
        if (mode < ViewMode.Blocks || mode > ViewMode.List || (mode != ViewMode.List && Map.View == 0 && Map.ActualWidth > 0))
            return false;
        Mode = mode;
        bool list = mode == ViewMode.List;
        MapView.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
        ListPane.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
        HoverText.Text = "";
        // What was selected in one view is not selected in the other: both start with none.
        if (Map.View != 0) Map.InjectKey(Sm.KeyEscape, 0);
        Select(-1);
        PushOptions();
        // Fills the list in List mode and empties it otherwise.
        RebuildList();
        UpdateScale();
        RibbonUpdate();
        return true;
    }

    // animate: the view itself eases from one style to the other; the options carry no switch.
    internal void Set3D(bool on, bool animate)
    {
        on &= ThreeDAvailable;
        // No change means nothing is saved or pushed.
        if (on == Map3D) return;
        Map3D = on;
        Settings.Map3d = on;
        AppState.SaveSettings();
        PushOptions();
        UpdateScale();
        RibbonUpdate();
    }

    internal void ZoomTo(string rootRelativePath)
    {
        // "" names the root.
        int node = NodeOf(rootRelativePath);
        // A missing path or a file is logged and ignored.
        if (node < 0 || !Outcome!.IsDir(node))
        {
            Log.Error("zoom: no folder " + rootRelativePath);
            return;
        }
        ZoomToNode(node);
    }

    void ZoomToNode(int node)
    {
        // Files and a missing outcome are ignored.
        if (Outcome == null || !Outcome.IsDir(node)) return;
        if (Map.View != 0)
        {
            Native.ViewZoomTo(Map.View, node);
            // The view's root after the zoom is taken as final; -1 from it becomes the root.
            node = Math.Max(0, Native.ViewZoomRoot(Map.View));
        }
        Zoomed(node);
    }

    internal void ZoomOut()
    {
        if (Outcome == null) return;
        // Without a view the page steps up itself; the root's parent is negative, so it stays at
        // 0.
        int node = Math.Max(0, Outcome.ParentOf(zoomRoot));
        if (Map.View != 0)
        {
            Native.ViewZoomOut(Map.View);
            node = Math.Max(0, Native.ViewZoomRoot(Map.View));
        }
        Zoomed(node);
    }

    // The zoom root moved: the path bar, the list and the scale follow it. Like the view, a zoom
    // forgets what was hovered and selected.
    void Zoomed(int node)
    {
        zoomRoot = node;
        hovered = selected = -1;
        HoverText.Text = "";
        var o = Outcome;
        var crumbs = new List<Crumb>();
        // Walks parents until a negative id, inserting each crumb at the front so the root comes
        // first: for a chain root, 5, 12 the bar reads root, 5, 12.
        for (int n = node; o != null && n >= 0; n = o.ParentOf(n)) crumbs.Insert(0, new Crumb(o.NameOf(n), n));
        PathBar.ItemsSource = crumbs;
        RebuildList();
        UpdateScale();
        RibbonUpdate();
    }

    /// <summary>The node at a root-relative path ("" is the root), -1 when there is none.</summary>
    int NodeOf(string rootRelativePath)
    {
        var o = Outcome;
        if (o == null) return -1;
        int node = 0;
        // Either separator works and empty parts are dropped, so "a//b/" finds the same node as
        // "a/b". Names match case-insensitively, and the first match in the tree's order wins.
        foreach (var part in rootRelativePath.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries))
        {
            var kids = ChildrenOf(o, node);
            int i = Array.FindIndex(kids, c => string.Equals(o.NameOf(c), part, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return -1;
            node = kids[i];
        }
        return node;
    }

    // Biggest first, as the tree keeps them.
    static unsafe int[] ChildrenOf(Outcome o, int node)
    {
        var a = o.Arrays;
        // Copies the node's slice of the flat ChildOrder array, so callers may sort it.
        return new ReadOnlySpan<int>(a.ChildOrder + a.ChildStart[node], a.ChildCount[node]).ToArray();
    }

    static unsafe long FilesOf(Outcome o, int node) => o.Arrays.FileCount[node];

    internal unsafe bool TileCenter(string name, out float x, out float y)
    {
        x = y = 0;
        var o = Outcome;
        // The first call with no buffer only asks how many tiles there are.
        int n = o == null || Map.View == 0 ? 0 : Native.ViewTiles(Map.View, null, 0);
        if (n <= 0) return false;
        var tiles = new SmViewTile[n];
        // The second call fills at most n tiles; the smaller count is kept in case fewer came
        // back.
        fixed (SmViewTile* p = tiles) n = Math.Min(n, Native.ViewTiles(Map.View, p, n));
        for (int i = 0; i < n; i++)
        {
            var t = tiles[i];
            // The first node tile whose name matches case-insensitively gives its centre in the
            // view's coordinates.
            if (t.Target.Kind != Sm.TargetNode
                || !string.Equals(o!.NameOf(t.Target.Node), name, StringComparison.OrdinalIgnoreCase)) continue;
            x = t.X + t.W / 2;
            y = t.Y + t.H / 2;
            return true;
        }
        return false;
    }

    void OnViewEvent(SmViewEvent e)
    {
        var o = Outcome;
        if (o == null) return;
        // Keys and clicks move the view's zoom without an event of their own: the path bar
        // catches up first, as the event came after the move.
        int root = Map.View == 0 ? -1 : Native.ViewZoomRoot(Map.View);
        if (root >= 0 && root != zoomRoot) Zoomed(root);
        // Ids outside the tree's arrays are treated as no node.
        int node = e.Target.Kind == Sm.TargetNode && e.Target.Node < o.Arrays.Length ? e.Target.Node : -1;
        switch (e.Kind)
        {
            case Sm.EventHoverChanged:
                hovered = node;
                HoverText.Text = node < 0 ? "" : o.NameOf(node) + "  " + Format.Size(o.BytesOf(node), o.Units);
                break;
            case Sm.EventSelectionChanged:
                Select(node);
                break;
            case Sm.EventActivate:
                // Activating a folder other than the current root zooms into it.
                if (node >= 0 && node != zoomRoot && o.IsDir(node)) ZoomToNode(node);
                break;
            case Sm.EventContextMenu:
                if (node >= 0) ShowMenu(node, e.X, e.Y);
                break;
            case Sm.EventGuideMarker:
                if (node >= 0) GuideMarker(node);
                break;
        }
    }

    void Select(int node)
    {
        selected = node;
        RibbonUpdate();
    }

    void ShowMenu(int node, float x, float y)
    {
        // Kept in the field so that ShowOutcome can hide it when the tree changes.
        menu = new MenuFlyout();
        if (Outcome!.IsDir(node))
        {
            var open = new MenuFlyoutItem { Text = "Open" };
            open.Click += (_, _) => ZoomToNode(node);
            menu.Items.Add(open);
        }
        GuideContextItems(menu, node);
        // A node that gets no items shows no menu.
        if (menu.Items.Count > 0) menu.ShowAt(Map, new Windows.Foundation.Point(x, y));
    }

    // ----- The list

    internal void SetListSort(int column, int dir)
    {
        // Columns outside the range are clamped, e.g. 7 becomes the last column.
        sortColumn = Math.Clamp(column, 0, Heads.Length - 1);
        // No direction (a script's list-sort without one) takes a first header click's: ascending.
        sortDir = dir == 0 ? 1 : Math.Clamp(dir, 0, 2);
        for (int i = 0; i < heads.Length; i++)
            heads[i].Content = Heads[i] + (i != sortColumn || sortDir == 0 ? "" : sortDir == 1 ? " ▲" : " ▼");
        RebuildList();
    }

    /// <summary>
    /// The diff's changes are known only by first-level name, so below the root every change reads
    /// 0.
    /// </summary>
    long ChangeOf(Outcome o, int node) =>
        zoomRoot == 0 && changes.TryGetValue(o.NameOf(node), out var d) ? d : 0;

    void RebuildList()
    {
        var o = Outcome;
        // Outside the List mode the list holds nothing.
        if (o == null || Mode != ViewMode.List)
        {
            ListRows.ItemsSource = null;
            return;
        }
        // The tree's own order, biggest first, stays when sortDir is 0.
        var kids = ChildrenOf(o, zoomRoot);
        if (sortDir != 0)
        {
            Comparison<int> by = sortColumn switch
            {
                Sm.SortName => (a, b) => string.Compare(o.NameOf(a), o.NameOf(b), StringComparison.CurrentCultureIgnoreCase),
                Sm.SortSize => (a, b) => o.BytesOf(a).CompareTo(o.BytesOf(b)),
                Sm.SortChange => (a, b) => ChangeOf(o, a).CompareTo(ChangeOf(o, b)),
                _ => (a, b) => FilesOf(o, a).CompareTo(FilesOf(o, b)),
            };
            // Descending swaps the arguments of the same comparison.
            Array.Sort(kids, sortDir == 1 ? by : (a, b) => by(b, a));
        }
        var rows = new List<Grid>();
        var mono = Mono;
        foreach (int node in kids)
        {
            long change = ChangeOf(o, node);
            string[] cells =
            [
                o.NameOf(node) + (o.IsDir(node) ? "\\" : ""),
                Format.Size(o.BytesOf(node), o.Units),
                change != 0 ? Format.Delta(change, o.Units) : "",
                Format.Count(FilesOf(o, node)),
            ];
            var row = new Grid { Tag = node };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var w in ListWidths) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
            for (int i = 0; i < cells.Length; i++)
            {
                var text = new TextBlock
                {
                    Text = cells[i],
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // The numeric columns use the monospaced font.
                if (i > 0) text.FontFamily = mono;
                // Only a non-zero change is coloured, by the theme's colour for its sign.
                if (i == 2 && change != 0) text.Foreground = new SolidColorBrush(MapThemes.DeltaColor(theme, change));
                Grid.SetColumn(text, i);
                row.Children.Add(text);
            }
            // A screen reader reads the non-empty cells joined by commas.
            AutomationProperties.SetName(row, string.Join(", ", cells.Where(c => c.Length > 0)));
            rows.Add(row);
        }
        ListRows.ItemsSource = rows;
    }

    internal void ScrollPane(int pane, bool bottom)
    {
        // Pane 0 is the side panel, jumped to its top or bottom without animation; any other pane
        // is the list.
        if (pane == 0) SidePane.ChangeView(null, bottom ? SidePane.ScrollableHeight : 0, null, true);
        else if (Mode == ViewMode.List && ListRows.Items.Count > 0)
            ListRows.ScrollIntoView(ListRows.Items[bottom ? ListRows.Items.Count - 1 : 0]);
        else Log.Warn("scroll: only the list scrolls in the map's place");
    }

    // ----- Focus

    internal void FocusMap() =>
        (Mode == ViewMode.List ? (UIElement)ListRows : Map).Focus(FocusState.Programmatic);

    // F6: the ribbon, the map or the list, the side panel, in turn.
    internal void CycleFocus()
    {
        var now = XamlRoot == null ? null : FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
        // Nothing focused counts as the side panel, so the search starts at the ribbon.
        int at = now == null ? 2 : IsWithin(RibbonHost, now) ? 0 : IsWithin(MapArea, now) ? 1 : 2;
        // Tries the next region, then the one after, then the current one, stopping at the first
        // that takes focus.
        for (int i = 1; i <= 3; i++)
        {
            var next = ((at + i) % 3) switch
            {
                0 => FocusManager.FindFirstFocusableElement(RibbonHost),
                1 => Mode == ViewMode.List ? ListRows : Map,
                _ => FocusManager.FindFirstFocusableElement(SidePanel),
            };
            // The headline's first link is a Hyperlink, a text element with a Focus of its own.
            if (next is UIElement e ? e.Focus(FocusState.Keyboard) : next is Hyperlink h && h.Focus(FocusState.Keyboard)) return;
        }
    }

    // ----- Theme and settings

    static SolidColorBrush Brush(uint argb) => new(MapThemes.ToColor(argb));

    internal unsafe void ApplyTheme()
    {
        // Until a window hosts the page there is no theme to take.
        if (Host == null) return;
        theme = Host.MapTheme;
        var t = theme;
        // Copied to a local so its address can be passed.
        if (Map.View != 0) Native.ViewSetTheme(Map.View, &t);
        PageRoot.Background = Brush(t.Bg);
        SidePane.Background = Brush(t.Surface);
        Foreground = Brush(t.Ink);
        StatusText.Foreground = HoverText.Foreground = ScaleNote.Foreground = Brush(t.Muted);
        RebuildSide();
        RebuildList();
        GuideShown();
        RibbonUpdate();
    }

    internal void ApplySettings()
    {
        var s = Settings;
        var o = Outcome;
        if (o != null)
        {
            o.Units = ScanSession.UnitsOf(s);
            int mode = ScanSession.ModeOf(s);
            // Mode is the outcome's size basis; only a change of basis starts a new comparison.
            if (o.Mode != mode)
            {
                o.Mode = mode;
                // The diff was taken in the other size basis: the same baseline, compared again.
                if (o.Baseline >= 0) Compare(o.Baseline);
            }
        }
        bool compact = s.Density == "compact";
        // Compact density halves the side panel's spacing and narrows its padding.
        SidePanel.Spacing = compact ? 8 : 16;
        SidePanel.Padding = new Thickness(compact ? 12 : 16);
        PushOptions();
        RebuildSide();
        RebuildList();
        UpdateScale();
        GuideShown();
        RibbonUpdate();
    }

    // ----- Changes

    internal bool PressCompare(int chip) =>
        Outcome != null && chip >= 0 && chip < Outcome.Earlier.Count && Compare(chip);

    internal bool CompareWithSurvey(string stem)
    {
        // -1 when there is no outcome or no survey with that stem.
        int index = Outcome?.IndexOfSurvey(stem) ?? -1;
        return index >= 0 && Compare(index);
    }

    bool Compare(int index)
    {
        var o = Outcome;
        // A partial survey is never compared.
        if (o == null || o.Partial) return false;
        // A null result means the comparison did not happen and nothing changes; otherwise it
        // hands back the old diff and survey handles to free.
        var old = o.CompareWith(index);
        if (old == null) return false;
        // The view lets go of the old diff once it has the new one.
        if (Map.View != 0) Native.ViewSetDiff(Map.View, o.Diff);
        // Freed only after the view holds the new diff.
        Native.DiffFree(old.Value.oldDiff);
        Native.SurveyFree(old.Value.oldBefore);
        Log.Info("changes since " + Format.ShortDate(o.BeforeAtMs));
        PushOptions();
        RebuildSide();
        RebuildList();
        RibbonUpdate();
        return true;
    }

    internal async void AskBaseline()
    {
        var o = Outcome;
        // Asks only for a complete outcome with earlier surveys, when the setting says to ask each
        // time, the page is visible with no welcome or other dialog, and this outcome has not been
        // asked before.
        if (o == null || o.Partial || o.AskedBaseline || o.Earlier.Count == 0 || Host == null || Host.WelcomeOpen
            || Visibility != Visibility.Visible
            || AppSettings.CompareWithCode(Settings.CompareWith) != Sm.CompareAskEachTime || dialog != null)
            return;
        // Set before the await, so a second call during the dialog does not ask again.
        o.AskedBaseline = true;
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        foreach (var e in o.Earlier)
            list.Items.Add(Format.ShortDate(e.Meta.ScannedAtUnixMs) + " · "
                + Format.Size(o.Mode == Sm.SizeLogical ? e.Meta.TotalLogical : e.Meta.TotalAllocated, o.Units));
        // Preselects the current baseline, or the newest survey when there is none.
        list.SelectedIndex = Math.Max(0, o.Baseline);
        var answer = await ShowDialog(new ContentDialog
        {
            Title = "Compare with which survey?",
            Content = list,
            PrimaryButtonText = "Compare",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        });
        // The outcome may have changed while the dialog was open; a choice equal to the current
        // baseline changes nothing.
        if (answer == ContentDialogResult.Primary && Outcome == o && list.SelectedIndex != o.Baseline)
            Compare(list.SelectedIndex);
    }

    internal void SetShowChanges(bool on)
    {
        showChanges = on;
        PushOptions();
        RibbonUpdate();
    }

    internal bool ReplayChanges(int spanMs)
    {
        // Refused with no diff, no view, or the list showing.
        if (Outcome is not { Diff: not 0 } || Map.View == 0 || Mode == ViewMode.List) return false;
        if (!showChanges) SetShowChanges(true);
        // The native call returns 0 when the replay starts.
        return Native.ViewReplay(Map.View, spanMs) == 0;
    }

    // The replay after the final tween, for the survey it was asked for, while its changes show.
    internal async void ScheduleReplay(int delayMs)
    {
        // Captured before the delay, to check after it that the same outcome is still shown.
        var o = Outcome;
        await Task.Delay(delayMs);
        if (o != null && o == Outcome && showChanges) ReplayChanges(Sm.ViewReplayDefault);
    }

    // ----- Dialogs: one at a time, the one showing kept to be closed

    internal async Task<ContentDialogResult> ShowDialog(ContentDialog d)
    {
        // A second dialog, or one before the page is in a tree, is answered None without being
        // shown.
        if (dialog != null || XamlRoot == null) return ContentDialogResult.None;
        d.XamlRoot = XamlRoot;
        dialog = d;
        // The finally clears the slot however the dialog ends.
        try { return await d.ShowAsync(); }
        finally { dialog = null; }
    }

    internal void CloseDialog() => dialog?.Hide();

    // ----- The side panel

    unsafe void RebuildSide()
    {
        var o = Outcome;
        // Everything is cleared first, so an empty outcome leaves empty panels.
        changes.Clear();
        Headline.Inlines.Clear();
        HeadlineTotal.Text = "";
        CompareChips.Children.Clear();
        var movers = new List<MoverItem>();
        var points = new List<UsageChart.Point>();
        if (o != null)
        {
            int units = o.Units;
            SmHeadline h;
            // The headline of changes needs a diff and a successful read of it.
            if (o.Diff != 0 && Native.DiffHeadline(o.Diff, &h) == 0)
            {
                HeadlineTotal.Text = Format.HeadlineTotal(h.Total, units);
                foreach (var part in Format.HeadlineParts(h, units))
                    Headline.Inlines.Add(part.LinkPath is string path ? Link(part.Text, path) : new Run { Text = part.Text });
                // The first call only counts the deltas; a negative count gives an empty array.
                var deltas = new SmDirDelta[Math.Max(0, Native.DiffDeltas(o.Diff, null, 0))];
                fixed (SmDirDelta* d = deltas)
                {
                    int n = Math.Min(deltas.Length, Native.DiffDeltas(o.Diff, d, deltas.Length));
                    for (int i = 0; i < n; i++)
                    {
                        // Path and Name are fixed native buffers, read up to these capacities.
                        string path = NativeStrings.Fixed(d[i].Path, 1024);
                        string name = NativeStrings.Fixed(d[i].Name, 256);
                        long delta = d[i].After - d[i].Before;
                        // Keyed by name, so a later delta with the same name replaces an earlier
                        // one.
                        changes[name] = delta;
                        movers.Add(new MoverItem
                        {
                            Name = name,
                            Path = path,
                            Where = TextRules.LocationOf(path, o.Label),
                            Delta = Format.Delta(delta, units),
                            DeltaBrush = new SolidColorBrush(MapThemes.DeltaColor(theme, delta)),
                            BarBrush = new SolidColorBrush(MapThemes.ChangeSwatch(theme, i, delta)),
                        });
                    }
                }
            }
            else
            {
                // Without a diff the total is the root's size and the sentence says whether the
                // survey is partial, the first, or done.
                HeadlineTotal.Text = Format.Size(o.BytesOf(0), units);
                Headline.Inlines.Add(new Run
                {
                    Text = o.Label + (o.Partial ? ", so far." : o.Earlier.Count == 0 ? " " + Format.FirstSurveySentence(o.Label) : " surveyed."),
                });
            }
            if (!o.Partial && o.Earlier.Count > 0)
            {
                // Oldest first; the store lists the newest first.
                for (int i = o.Earlier.Count - 1; i >= 0; i--)
                {
                    var m = o.Earlier[i].Meta;
                    points.Add(new(m.ScannedAtUnixMs,
                        Used(o, m.Capacity, m.FreeBytes, o.Mode == Sm.SizeLogical ? m.TotalLogical : m.TotalAllocated), i == o.Baseline, false));
                    int index = i;
                    var chip = new ToggleButton
                    {
                        Content = Format.DayMonth(m.ScannedAtUnixMs),
                        IsChecked = i == o.Baseline,
                    };
                    chip.Click += (_, _) =>
                    {
                        PressCompare(index);
                        // The chip shows as checked only if the comparison really moved the
                        // baseline here.
                        chip.IsChecked = index == Outcome?.Baseline;
                    };
                    // Inserting at the front reverses the oldest-first loop, so the chips run
                    // newest first.
                    CompareChips.Children.Insert(0, chip);
                }
                // The current survey is the chart's last point, dated now when it has no time
                // stamp.
                long at = o.Current.Meta.ScannedAtUnixMs;
                points.Add(new(at > 0 ? at : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Used(o, o.Capacity, o.FreeBytes, o.BytesOf(0)), false, true));
            }
        }
        Movers.ItemsSource = movers;
        Chart.SetPoints(points, theme, Host?.HighContrast ?? false, o?.Units ?? 0);
        // The chart, its title and the chips show only when there are earlier surveys.
        Chart.Visibility = CompareTitle.Visibility = CompareChips.Visibility =
            points.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // A disk's used space, from its capacity where that is known; a folder's is its own total.
    static long Used(Outcome o, long capacity, long free, long total) =>
        !o.Folder && capacity > 0 && free >= 0 ? capacity - free : total;

    Hyperlink Link(string text, string path)
    {
        var link = new Hyperlink();
        link.Inlines.Add(new Run { Text = text });
        link.Click += (_, _) => ZoomTo(path);
        return link;
    }

    void UpdateScale()
    {
        var o = Outcome;
        // Only the flat Blocks view has squares; 0 leaves the note empty.
        long square = o == null || Mode != ViewMode.Blocks || Map3D
            ? 0 : TextRules.BytesPerSquare(o.BytesOf(zoomRoot), Map.WidthDip, Map.HeightDip);
        ScaleNote.Text = square > 0 ? "one square = " + Format.Size(square, o!.Units) : "";
    }
}
