/*
 * Builds the map page's ribbon in code and keeps it in step with the page. RibbonInit turns each
 * tab's parts into a WrapPanel row of controls with a trailing More drop-down, stacks the rows in
 * one grid under a SelectorBar tab strip, and adds a button that folds the rows away. RibbonUpdate
 * feeds RibbonState's inputs to RibbonRules.Compute and copies each command's state onto its
 * control. Fit then moves the shown row's trailing parts into More when the row is too narrow.
 * Every menu is refilled each time it opens, so it always reflects the states of the latest
 * update.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using SpaceMap.Controls;
using SpaceMap.Interop;
using SpaceMap.Models;
using Size = Windows.Foundation.Size;

namespace SpaceMap.Pages;

public sealed partial class MainPage
{
    // One ribbon command; its control and its last state are filled in by the ribbon.
    sealed class Cmd(string key, string label, string glyph, string access, Action run,
        RibbonKind kind = RibbonKind.Button, string shortcut = "")
    {
        /// <summary>
        /// Key is looked up in the states RibbonRules.Compute returns; Access is the command's key
        /// tip letter inside its tab's scope.
        /// </summary>
        public readonly string Key = key, Label = label, Glyph = glyph, Access = access, Shortcut = shortcut;
        public readonly Action Run = run;
        public readonly RibbonKind Kind = kind;
        /// <summary>
        /// Set by Make when the row is built, and only then usable.
        /// </summary>
        public ButtonBase Control = null!;
        /// <summary>
        /// Written by each RibbonUpdate. Fit and MenuItems read Visible, Enabled and Checked from
        /// it, so before the first update every command holds the default state.
        /// </summary>
        public RibbonCommandState State;
    }

    // One child of a tab's row: a command, or commands shown together (a Segment pair, the views'
    // Gallery). Over: the fit moved it into the row's More menu.
    sealed class Part(RibbonLook look, params Cmd[] cmds)
    {
        /// <summary>
        /// Chooses how Make draws each command, and whether MakePart adds the views' drop-down.
        /// </summary>
        public readonly RibbonLook Look = look;
        public readonly Cmd[] Cmds = cmds;
        /// <summary>
        /// Set by MakePart: the lone command's control, or the panel holding the group. Fit
        /// collapses and measures this element.
        /// </summary>
        public FrameworkElement Element = null!;
        /// <summary>
        /// Reset and set again by each Fit; the More menu lists the commands of parts that have it
        /// set.
        /// </summary>
        public bool Over;
    }

    /// <summary>
    /// Indexed like tabs; TabKeys holds each tab's key tip letter.
    /// </summary>
    static readonly string[] TabNames = ["Home", "View", "Changes", "Clean"];
    static readonly string[] TabKeys = ["H", "V", "C", "L"];
    /// <summary>
    /// Tab t's row is rows[t] and its More button is mores[t]; all three lists are filled in the
    /// same loop.
    /// </summary>
    Part[][] tabs = [];
    readonly List<WrapPanel> rows = [];
    readonly List<DropDownButton> mores = [];
    SelectorBar tabBar = null!;
    Grid? rowHost;
    Button collapseButton = null!;
    DropDownButton gallery = null!;
    /// <summary>
    /// Index of the tab whose row shows, set only by ShowTab.
    /// </summary>
    int tab;

    /// <summary>
    /// Runs once from the constructor. Until it has set rowHost, RibbonUpdate, Fit and
    /// RibbonCommand do nothing.
    /// </summary>
    partial void RibbonInit()
    {
        const RibbonLook big = RibbonLook.Labelled, seg = RibbonLook.Segment;
        // Compare's action does nothing: Make gives a Menu command no Click handler, and its
        // drop-down lists the earlier surveys instead. The rotate commands send the map the same
        // keys as its own rotate keys, with no modifiers.
        tabs =
        [
            [
                new(big, new Cmd("volume", "Disks", "\uEDA2", "D", () => Host?.ShowStart())),
                new(big, new Cmd("chooseFolder", "Folder", "\uE838", "F", () => _ = Host?.ChooseFolder(), shortcut: "Ctrl+O")),
                new(big, new Cmd("rescan", "Rescan", "\uE72C", "R", () => Host?.Rescan(), shortcut: "F5")),
                new(big, new Cmd("stop", "Stop", "\uE71A", "S", () => Host?.CancelScan())),
                new(big, new Cmd("settings", "Settings", "\uE713", "G", () => Host?.ShowSettings(""))),
                new(big, new Cmd("welcome", "Welcome", "\uE897", "W", () => Host?.ShowWelcome(), shortcut: "F1")),
            ],
            [
                new(RibbonLook.Gallery,
                    new Cmd("blocks", "Blocks", "\uF0E2", "B", () => SetView(ViewMode.Blocks), RibbonKind.Toggle),
                    new Cmd("rings", "Rings", "\uEB05", "R", () => SetView(ViewMode.Rings), RibbonKind.Toggle),
                    new Cmd("layers", "Layers", "\uE81E", "L", () => SetView(ViewMode.Layers), RibbonKind.Toggle),
                    new Cmd("list", "List", "\uE8FD", "I", () => SetView(ViewMode.List), RibbonKind.Toggle)),
                new(seg,
                    new Cmd("style2d", "2D", "\uE80A", "2", () => Set3D(false, true), RibbonKind.Toggle, "Ctrl+D"),
                    new Cmd("style3d", "3D", "\uF158", "3", () => Set3D(true, true), RibbonKind.Toggle, "Ctrl+D")),
                new(big, new Cmd("zoomIn", "Zoom in", "\uE8A3", "Z", () => ZoomToNode(selected))),
                new(big, new Cmd("zoomOut", "Zoom out", "\uE71F", "O", ZoomOut)),
                new(big, new Cmd("top", "Top", "\uE74A", "T", () => ZoomTo(""))),
                new(RibbonLook.IconOnly,
                    new Cmd("rotateLeft", "Rotate left", "\uE7A7", "Q", () => Map.InjectKey(Sm.KeyRotateLeft, 0)),
                    new Cmd("rotateRight", "Rotate right", "\uE7A6", "E", () => Map.InjectKey(Sm.KeyRotateRight, 0))),
            ],
            [
                new(big, new Cmd("showChanges", "Show changes", "\uE7B3", "S", () => SetShowChanges(!showChanges), RibbonKind.Toggle)),
                new(big, new Cmd("compare", "Compare", "\uE81C", "C", () => { }, RibbonKind.Menu)),
                new(big, new Cmd("replay", "Replay", "\uE768", "R", () => ReplayChanges(Sm.ViewReplayDefault))),
            ],
            [
                new(big, new Cmd("guide", "Field guide", "\uE82D", "G", () => OpenGuideDialog())),
                new(big, new Cmd("mark", "Mark", "\uE7C1", "K", () => MarkSelected())),
                new(big, new Cmd("unmark", "Unmark", "\uE894", "U", () => UnmarkSelected())),
                new(big, new Cmd("clear", "Clear", "\uE74D", "C", () => ClearMarked(), RibbonKind.Accent)),
            ],
        ];

        tabBar = new SelectorBar();
        // Fit subtracts this horizontal padding from the host's width to get the room a row has.
        rowHost = new Grid { Padding = new Thickness(12, 4, 12, 8) };
        for (int t = 0; t < tabs.Length; t++)
        {
            // A copy per pass, so each handler captures its own tab rather than the loop's last
            // value.
            int index = t;
            // A tab is the key tips' scope of its commands: its letter, then theirs.
            var item = new SelectorBarItem { Text = TabNames[t], AccessKey = TabKeys[t], IsAccessKeyScope = true };
            item.AccessKeyInvoked += (_, _) => SelectTab(index);
            tabBar.Items.Add(item);
            // Every row starts collapsed; ShowTab shows exactly one.
            var row = new WrapPanel { HorizontalSpacing = 8, Visibility = Visibility.Collapsed };
            foreach (var part in tabs[t]) row.Children.Add(MakePart(part, item));
            var more = new DropDownButton { Content = new FontIcon { Glyph = "\uE712" }, AccessKey = "M", AccessKeyScopeOwner = item };
            // The items come from parts that the last Fit flagged Over, so the menu follows the
            // current width.
            more.Flyout = Menu(() => MenuItems(tabs[index].Where(p => p.Over).SelectMany(p => p.Cmds)));
            AutomationProperties.SetName(more, "More");
            ToolTipService.SetToolTip(more, "More");
            row.Children.Add(more);
            rows.Add(row);
            mores.Add(more);
            rowHost.Children.Add(row);
        }
        tabBar.SelectionChanged += (_, _) => ShowTab();
        // Only a change of width refits. A height change, such as the row's own wrapping, does not
        // trigger another fit.
        rowHost.SizeChanged += (_, e) => { if (e.NewSize.Width != e.PreviousSize.Width) Fit(); };
        collapseButton = new Button { Content = new FontIcon { Glyph = "\uE70E", FontSize = 12 }, VerticalAlignment = VerticalAlignment.Center };
        // Visible rows fold and folded rows open.
        collapseButton.Click += (_, _) => Collapse(rowHost.Visibility == Visibility.Visible);
        var strip = new Grid { Padding = new Thickness(4, 0, 12, 0) };
        strip.ColumnDefinitions.Add(new ColumnDefinition());
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(collapseButton, 1);
        strip.Children.Add(tabBar);
        strip.Children.Add(collapseButton);
        var panel = new StackPanel();
        panel.Children.Add(strip);
        panel.Children.Add(rowHost);
        RibbonHost.Children.Add(panel);
        // Applies the saved setting; since the value is unchanged, Collapse does not save it
        // again.
        Collapse(Settings.RibbonCollapsed);
        SelectTab(0);
        // Fills every command's state; until then none is Visible, so Fit hides every part.
        RibbonUpdate();
    }

    /// <summary>
    /// Picks the control by kind: ToggleButton for toggles, DropDownButton with the surveys menu
    /// for Menu, a Button otherwise. IconOnly shows just the icon, Labelled stacks the icon over
    /// the label, and the other looks set them side by side.
    /// </summary>
    ButtonBase Make(Cmd c, RibbonLook look)
    {
        var icon = new FontIcon { Glyph = c.Glyph, FontSize = look == RibbonLook.Labelled ? 20 : 16 };
        var text = new TextBlock { Text = c.Label, HorizontalAlignment = HorizontalAlignment.Center };
        ButtonBase b = c.Kind switch
        {
            RibbonKind.Toggle => new ToggleButton(),
            RibbonKind.Menu => new DropDownButton { Flyout = Menu(CompareItems) },
            _ => new Button(),
        };
        b.Content = look switch
        {
            RibbonLook.IconOnly => icon,
            RibbonLook.Labelled => new StackPanel { Spacing = 2, Children = { icon, text } },
            _ => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, text } },
        };
        // Accent only changes the style; the button still runs its command through Invoke.
        if (c.Kind == RibbonKind.Accent) b.Style = TextStyle("AccentButtonStyle");
        if (c.Kind != RibbonKind.Menu) b.Click += (_, _) => Invoke(c);
        b.AccessKey = c.Access;
        AutomationProperties.SetName(b, c.Label);
        // A shortcut is shown in the tip, e.g. "Rescan (F5)".
        ToolTipService.SetToolTip(b, c.Shortcut.Length > 0 ? c.Label + " (" + c.Shortcut + ")" : c.Label);
        return c.Control = b;
    }

    /// <summary>
    /// Scopes every command's key tip to its tab item. A single command is its own element; several
    /// share a horizontal panel.
    /// </summary>
    FrameworkElement MakePart(Part p, UIElement scope)
    {
        foreach (var c in p.Cmds) Make(c, p.Look).AccessKeyScopeOwner = scope;
        if (p.Cmds.Length == 1) return p.Element = p.Cmds[0].Control;
        var group = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var c in p.Cmds) group.Children.Add(c.Control);
        if (p.Look == RibbonLook.Gallery)
        {
            // Gallery is the only look that gets this extra drop-down, and only one Gallery part
            // exists, so the field holds its menu; the menu lists the same view commands.
            gallery = new DropDownButton { AccessKey = "G", AccessKeyScopeOwner = scope, Flyout = Menu(() => MenuItems(p.Cmds)) };
            AutomationProperties.SetName(gallery, "Views");
            ToolTipService.SetToolTip(gallery, "Views");
            group.Children.Add(gallery);
        }
        return p.Element = group;
    }

    // A state change may not come back through RibbonUpdate (a refused view, the same style): a
    // toggle shows the state again either way.
    void Invoke(Cmd c)
    {
        c.Run();
        // The update also refits the row, since the run may show or hide commands.
        RibbonUpdate();
    }

    /// <summary>
    /// The fill runs on every Opening after the old items are cleared, so checks and enabled states
    /// are those at the moment the menu opens.
    /// </summary>
    static MenuFlyout Menu(Func<IEnumerable<MenuFlyoutItemBase>> fill)
    {
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var item in fill()) menu.Items.Add(item);
        };
        return menu;
    }

    // The earlier surveys, newest first as the store lists them.
    IEnumerable<MenuFlyoutItemBase> CompareItems()
    {
        // Yields nothing when there is no outcome. The item checked is the one whose index equals
        // the current Baseline.
        var o = Outcome;
        for (int i = 0; o != null && i < o.Earlier.Count; i++)
        {
            // A copy per pass, for the click handler to capture.
            int index = i;
            var item = new ToggleMenuFlyoutItem { Text = Format.DayMonth(o.Earlier[i].Meta.ScannedAtUnixMs), IsChecked = i == o.Baseline };
            item.Click += (_, _) => { PressCompare(index); RibbonUpdate(); };
            yield return item;
        }
    }

    /// <summary>
    /// Hidden commands are left out. A Menu command becomes a submenu of the surveys; a toggle
    /// becomes a checkable item carrying its last Checked state. Clicks go through Invoke, as the
    /// buttons' do.
    /// </summary>
    IEnumerable<MenuFlyoutItemBase> MenuItems(IEnumerable<Cmd> cmds)
    {
        foreach (var c in cmds.Where(c => c.State.Visible))
        {
            MenuFlyoutItemBase item;
            if (c.Kind == RibbonKind.Menu)
            {
                var sub = new MenuFlyoutSubItem { Text = c.Label };
                foreach (var i in CompareItems()) sub.Items.Add(i);
                item = sub;
            }
            else
            {
                var m = c.Kind == RibbonKind.Toggle ? new ToggleMenuFlyoutItem { IsChecked = c.State.Checked } : new MenuFlyoutItem();
                m.Text = c.Label;
                m.Icon = new FontIcon { Glyph = c.Glyph };
                m.Click += (_, _) => Invoke(c);
                item = m;
            }
            item.IsEnabled = c.State.Enabled;
            yield return item;
        }
    }

    void SelectTab(int t)
    {
        // ShowTab is also called directly, so the row follows t whether or not the selection event
        // fires.
        tabBar.SelectedItem = tabBar.Items[t];
        ShowTab();
    }

    void ShowTab()
    {
        // IndexOf gives -1 with nothing selected, which falls back to the first tab.
        tab = Math.Max(0, tabBar.Items.IndexOf(tabBar.SelectedItem));
        for (int i = 0; i < rows.Count; i++) rows[i].Visibility = i == tab ? Visibility.Visible : Visibility.Collapsed;
        Fit();
    }

    // Folded, only the tab strip shows.
    void Collapse(bool on)
    {
        // RibbonInit sets rowHost before its own call here, so it is never null at this point.
        rowHost!.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        ((FontIcon)collapseButton.Content).Glyph = on ? "\uE70D" : "\uE70E";
        string tip = on ? "Expand the ribbon" : "Collapse the ribbon";
        AutomationProperties.SetName(collapseButton, tip);
        ToolTipService.SetToolTip(collapseButton, tip);
        // Folded, the host has no width to fit, so the row is fitted again when it opens.
        if (!on) Fit();
        // Saves only on a real change.
        if (Settings.RibbonCollapsed == on) return;
        Settings.RibbonCollapsed = on;
        AppState.SaveSettings();
    }

    // The shown row's trailing parts move into its More menu while the row is too narrow for all.
    void Fit()
    {
        // Nothing to fit before RibbonInit has built the tabs.
        if (rowHost == null || tabs.Length == 0) return;
        var shown = new List<Part>();
        foreach (var p in tabs[tab])
        {
            p.Over = false;
            // A part with no visible command is hidden and left out of the fit entirely.
            bool any = p.Cmds.Any(c => c.State.Visible);
            p.Element.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            if (any) shown.Add(p);
        }
        // Measuring without limits gives each element its natural width.
        var all = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var more = mores[tab];
        // Made visible first, since a collapsed element measures to zero width.
        more.Visibility = Visibility.Visible;
        more.Measure(all);
        var widths = shown.Select(p => { p.Element.Measure(all); return p.Element.DesiredSize.Width; }).ToList();
        double available = rowHost.ActualWidth - rowHost.Padding.Left - rowHost.Padding.Right;
        // With no width yet, or with the row folded, nothing is moved to More.
        int k = available > 0 ? RibbonFit.OverflowCount(available, widths, rows[tab].HorizontalSpacing, more.DesiredSize.Width) : 0;
        var over = RibbonFit.OverflowFlags(shown.Count, k);
        for (int i = 0; i < shown.Count; i++)
        {
            shown[i].Over = over[i];
            if (over[i]) shown[i].Element.Visibility = Visibility.Collapsed;
        }
        // More shows only when at least one part went into it.
        more.Visibility = k > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    partial void RibbonUpdate()
    {
        // Called before RibbonInit has run, there are no controls to update.
        if (rowHost == null) return;
        var state = RibbonRules.Compute(RibbonState());
        foreach (var c in tabs.SelectMany(t => t).SelectMany(p => p.Cmds))
        {
            // Each command's Key must be one the computed states contain.
            var s = c.State = state[c.Key];
            c.Control.Visibility = s.Visible ? Visibility.Visible : Visibility.Collapsed;
            c.Control.IsEnabled = s.Enabled;
            // Sets the toggle back to the computed state, undoing its own flip when the command
            // was refused.
            if (c.Control is ToggleButton t) t.IsChecked = s.Checked;
        }
        // Visibility changes alter the row's widths, so it is fitted again.
        Fit();
    }

    unsafe RibbonInputs RibbonState()
    {
        var o = Outcome;
        // What SetView accepts: the map views need the view, unless the map has no room yet.
        bool maps = Map.View != 0 || Map.ActualWidth == 0;
        return new RibbonInputs
        {
            HasTree = o != null,
            Busy = AppState.Session.Busy,
            Partial = o is { Partial: true },
            View = (int)Mode,
            RingsAvailable = maps,
            LayersAvailable = maps,
            ThreeDAvailable = ThreeDAvailable,
            Map3D = Map3D,
            AtTop = zoomRoot == 0,
            CanZoomIn = o != null && o.IsDir(selected) && o.Arrays.ChildCount[selected] > 0,
            HasDiff = o is { Diff: not 0 },
            ShowChanges = showChanges,
            CanReplay = o is { Diff: not 0 },
            EarlierCount = o?.Earlier.Count ?? 0,
            ClearingAvailable = o is { Clearing: not 0 },
            ClearingBusy = clearing,
            TargetMark = Target(selected),
            MarkedCount = o is { Clearing: not 0 } ? Native.ClearingMarked(o.Clearing, null, 0) : 0,
            GuideAvailable = EntryOf(selected) != null,
        };
    }

    /// <summary>
    /// Runs a named ribbon action and reports whether it was taken; nothing is taken before
    /// RibbonInit.
    /// </summary>
    internal bool RibbonCommand(string text, int number)
    {
        if (rowHost == null) return false;
        switch (text)
        {
            // Out-of-range tab numbers fall to the default and return false.
            case "tab" when number >= 0 && number < tabs.Length:
                SelectTab(number);
                return true;
            case "collapse":
            case "expand":
                Collapse(text == "collapse");
                return true;
            // Shows the key tips as if Alt had been pressed; with no XamlRoot the command is
            // refused.
            case "keytips" when XamlRoot != null:
                AccessKeyManager.EnterDisplayMode(XamlRoot);
                return true;
            // Refused while the ribbon is folded. Otherwise the View tab is shown, and the first
            // part of that tab is the views' Gallery.
            case "gallery" when rowHost.Visibility == Visibility.Visible:
                SelectTab(1);
                // Lays out the newly shown row before a flyout is placed on one of its buttons.
                UpdateLayout();
                // Overflowed, the views are in the More menu.
                var at = tabs[1][0].Over ? mores[1] : gallery;
                at.Flyout.ShowAt(at);
                return true;
            default:
                return false;
        }
    }
}
