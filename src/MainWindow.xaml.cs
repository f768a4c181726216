/*
 * Hosts the start page, the map page, the settings page and the welcome overlay in one window, and
 * shows one page at a time by switching their visibility. It also drives the scan session and an
 * optional automation script. The constructor wires the title bar, two dispatcher timers (scan
 * polling every 100 ms, script steps every 30 ms) and the keyboard shortcuts. Start then sizes the
 * window, applies the theme, loads the volume list, and begins either a --scan or a script. While
 * a scan runs, each ScanTick polls the session and shows live snapshots through ShowMapSoFar. When
 * Poll returns a finishing task, ScanTick hands off to AfterScan, which shows the outcome and
 * calls OnMainReady to arm the --screenshot capture and any script tied to --scan. Under --quit,
 * the screenshotPending and scriptRunning flags decide whether the script's end or the capture
 * callback closes the window.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Controls;
using SpaceMap.Interop;
using SpaceMap.Models;
using SpaceMap.Pages;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.System;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace SpaceMap;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Minimum window size in device-independent pixels; Start multiplies it by the effective
    /// scale, so 640 at 150 % gives a 960-pixel minimum width.
    /// </summary>
    const int MinWidthDip = 640;
    const int MinHeightDip = 600;

    /// <summary>
    /// Read once in the constructor and passed to the folder picker, the DPI queries, the window
    /// capture and the map host.
    /// </summary>
    readonly nint hwnd;
    /// <summary>
    /// Runs only while a scan is in progress: StartScan starts it once the session has accepted the
    /// scan, and ScanTick stops it when Poll returns a finishing task.
    /// </summary>
    readonly DispatcherQueueTimer scanTimer;
    /// <summary>
    /// Fires AutomationStep every 30 ms; commands may push the next real step further out through
    /// waitUntil.
    /// </summary>
    readonly DispatcherQueueTimer scriptTimer;
    /// <summary>
    /// Its ColorValuesChanged event is routed by the constructor to OnThemeChanged through the
    /// dispatcher queue.
    /// </summary>
    readonly UISettings uiSettings = new();

    /// <summary>
    /// Which of the two main pages is current; settings open over either one without changing it,
    /// so CloseSettings can return to it.
    /// </summary>
    bool showingMain;
    /// <summary>
    /// True while the settings page is showing; ShowPage always clears it.
    /// </summary>
    bool showingSettings;
    /// <summary>
    /// Makes OnMainReady act once per process, so the --screenshot capture and a script started
    /// after --scan follow only the first finished survey.
    /// </summary>
    bool mainReadyOnce;
    /// <summary>
    /// True from the moment the --screenshot capture is queued until it has run; the end of a
    /// script checks it before closing under --quit.
    /// </summary>
    bool screenshotPending;
    /// <summary>
    /// Keeps --screenshot-during-scan to a single capture even when later scans start.
    /// </summary>
    bool liveShotArmed;
    /// <summary>
    /// The task returned by Poll for a finished scan, held from ScanTick until AfterScan has
    /// awaited it. While it is set, scan ticks do nothing, late snapshots are disposed, and
    /// wait-scan keeps waiting.
    /// </summary>
    Task? finishing;

    // Automation state.
    int scriptPos;
    /// <summary>
    /// Set by StartScript and cleared when the script runs out; while it is set, the screenshot
    /// callback leaves closing to the script.
    /// </summary>
    bool scriptRunning;
    /// <summary>
    /// A step that awaits a capture spans several 30 ms ticks, and this flag keeps the later ticks
    /// out until it returns.
    /// </summary>
    bool inStep;
    /// <summary>
    /// An Environment.TickCount64 value; steps before it do nothing. Each command pushes it 30 ms
    /// ahead, and Wait pushes it by the command's number.
    /// </summary>
    long waitUntil;
    /// <summary>
    /// Set by a WaitScan command. Later steps hold until the scan is over and its map is ready, or
    /// until waitScanDeadline passes.
    /// </summary>
    bool waitingScan;
    long waitScanDeadline;

    /// <summary>
    /// Created only with --verbose; otherwise it stays null and the null-conditional calls in
    /// OnScanTick skip it.
    /// </summary>
    UiWatch uiWatch;
    /// <summary>
    /// Limits the invalid --theme warning to the first theme change of the run.
    /// </summary>
    bool themeWarned;

    public MainWindow()
    {
        // Wires events, timers and shortcuts only; sizing, the first page, and any scan or script
        // happen in Start, which the constructor does not call.
        InitializeComponent();
        hwnd = WindowNative.GetWindowHandle(this);

        // Lets content draw into the title bar area, so AppTitleBar acts as the caption and drag
        // region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "SpaceMap.ico"));

        // Transparent caption buttons let the custom title bar's background show behind them.
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.PreferredTheme = TitleBarTheme.UseDefaultAppMode;
        // Only size changes matter here: both the --scale root size and the caption-button insets
        // depend on the client size.
        AppWindow.Changed += (_, e) =>
        {
            if (!e.DidSizeChange) return;
            ApplyScaleOverride();
            UpdateTitleBarInsets();
        };
        // Run again once the root is loaded, when its XamlRoot can supply the rasterization scale
        // instead of the DPI fallback.
        Root.Loaded += (_, _) => UpdateTitleBarInsets();

        scanTimer = DispatcherQueue.CreateTimer();
        scanTimer.Interval = TimeSpan.FromMilliseconds(100);
        scanTimer.Tick += (_, _) => OnScanTick();
        if (AppState.Cli.Verbose) uiWatch = new UiWatch(DispatcherQueue);

        scriptTimer = DispatcherQueue.CreateTimer();
        scriptTimer.Interval = TimeSpan.FromMilliseconds(30);
        scriptTimer.Tick += (_, _) => AutomationStep();

        // The three pages call back into this window through Host to navigate, scan and reach
        // settings.
        StartView.Host = this;
        MainView.Host = this;
        SettingsView.Host = this;
        MapHost.WindowHandle = hwnd;
        BackButton.Click += (_, _) => CloseSettings();

        // F5 and F6 act only on the map page with settings closed. Ctrl+O works from any page, and
        // ChooseFolder itself refuses while a scan is busy.
        AddAccelerator(VirtualKey.F5, VirtualKeyModifiers.None, () =>
        {
            if (showingMain && !showingSettings) Rescan();
        });
        AddAccelerator(VirtualKey.O, VirtualKeyModifiers.Control, () => _ = ChooseFolder());
        AddAccelerator(VirtualKey.F6, VirtualKeyModifiers.None, () =>
        {
            if (showingMain && !showingSettings) MainView.CycleFocus();
        });
        AddAccelerator(VirtualKey.F1, VirtualKeyModifiers.None, () => ShowWelcome());
        // The close handler marks the welcome as seen and puts focus back on the current page.
        WelcomeView.Closed += OnWelcomeClosed;

        // Theme changes come from the root's element theme or from system colours. The colour
        // event is enqueued on the dispatcher because UISettings raises it off the UI thread.
        Root.ActualThemeChanged += (_, _) => OnThemeChanged();
        uiSettings.ColorValuesChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(OnThemeChanged);
        Closed += (_, _) => OnClosed();
    }

    /// <summary>
    /// Registers a window-wide shortcut. Handled is set even when the open welcome swallowed the
    /// action, so the key press is consumed either way.
    /// </summary>
    void AddAccelerator(VirtualKey key, VirtualKeyModifiers mods, Action action)
    {
        var accel = new KeyboardAccelerator { Key = key, Modifiers = mods };
        accel.Invoked += (_, e) =>
        {
            // While the welcome is open, shortcuts would act behind it.
            if (!WelcomeView.IsOpen) action();
            e.Handled = true;
        };
        Root.KeyboardAccelerators.Add(accel);
    }

    // ----- Startup and window geometry
    internal nint Hwnd => hwnd;
    internal IReadOnlyList<VolumeEntry> Volumes => StartView.Volumes;
    internal bool IsDark => Root.ActualTheme == ElementTheme.Dark;
    /// <summary>
    /// Queried from the system on each read, not cached.
    /// </summary>
    internal bool HighContrast => Win32.HighContrastOn();
    /// <summary>
    /// Chosen by OnThemeChanged from the --theme override and high contrast; passed to the welcome
    /// and written to the log.
    /// </summary>
    internal SmTheme MapTheme { get; private set; }

    /// <summary>
    /// Sizes the window from --width and --height (default 1280 x 800 effective pixels) times the
    /// effective scale, so 1280 at 125 % becomes 1600 pixels. Theme, volume list and start page are
    /// set before activation. The run's first action comes last.
    /// </summary>
    internal void Start()
    {
        var cli = AppState.Cli;

        // Window DPI over 96 gives the system scale; for example, 144 dpi gives 1.5.
        double systemScale = Win32.GetDpiForWindow(hwnd) / 96.0;
        // --scale is a percentage, and when given it replaces the system scale for every size
        // computed here.
        double scale = cli.Scale > 0 ? cli.Scale / 100.0 : systemScale;

        if (cli.Scale > 0)
        {
            // The root goes into a canvas so the scale transform can size it freely.
            Log.Info($"scale override: {cli.Scale} % (real {Math.Round(systemScale * 100)} %)");
            // Root must leave Content before it can become the canvas's child, since an element
            // has only one parent.
            Content = null;
            var holder = new Canvas();
            holder.Children.Add(Root);
            Content = holder;
            // The transform needs XamlRoot's rasterization scale, which exists only once the root
            // is loaded, and it is recomputed whenever that XamlRoot changes.
            Root.Loaded += (_, _) =>
            {
                ApplyScaleOverride();
                if (Root.XamlRoot is not null)
                    Root.XamlRoot.Changed += (_, _) => ApplyScaleOverride();
            };
        }

        var width = cli.Width > 0 ? cli.Width : 1280;
        var height = cli.Height > 0 ? cli.Height : 800;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)Math.Round(width * scale), (int)Math.Round(height * scale)));

        // Presenter minimums are in pixels, so the DIP constants are scaled the same way as the
        // initial size.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)Math.Round(MinWidthDip * scale);
            presenter.PreferredMinimumHeight = (int)Math.Round(MinHeightDip * scale);
            if (cli.Topmost) presenter.IsAlwaysOnTop = true;
        }
        // Topmost runs are also moved to the top-left corner of the work area of the window's
        // display, or of the primary display as a fallback.
        if (cli.Topmost)
        {
            var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            AppWindow.Move(new Windows.Graphics.PointInt32(display.WorkArea.X, display.WorkArea.Y));
        }

        OnThemeChanged();
        RefreshVolumes();
        ShowPage(false);
        Activate();
        Win32.SetForegroundWindow(hwnd);
        Win32.GetWindowRect(hwnd, out var rc);
        Log.Info($"window at {rc.Left},{rc.Top} size {rc.Right - rc.Left}x{rc.Bottom - rc.Top} px, " +
                 $"{Win32.GetDpiForWindow(hwnd)} dpi, theme {(IsDark ? "dark" : "light")}" +
                 $"{(HighContrast ? " (contrast)" : "")}, map {MapThemes.IdOf(MapTheme)}");

        // Scripted and screenshot runs ignore real mouse input on the map, so a stray pointer
        // cannot change what the capture or the commands see.
        bool forMap = AppState.Script.Count > 0 || cli.Screenshot.Length > 0;
        MainView.Map.IgnoreMouse = forMap;

        // The first run shows the welcome; unattended runs skip it.
        if (Welcome.ShowAtStart(cli, AppState.Settings)) ShowWelcome();
        else if (Welcome.Unattended(cli) && !AppState.Settings.WelcomeSeen)
            Log.Info("welcome: not shown (unattended run)");

        // --crash-test: an uncaught exception on the UI thread, on purpose.
        if (cli.CrashTest)
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                // Queued at low priority with a half-second delay, so the window is up before the
                // exception escapes the UI thread.
                await Task.Delay(500);
                Log.Warn("--crash-test: crashing on purpose");
                throw new InvalidOperationException("--crash-test");
            });

        // --scan takes precedence over a script. With both, OnMainReady starts the script once the
        // first scan has finished.
        if (cli.Scan.Length > 0)
        {
            StartScan(EntryFor(cli.Scan));
        }
        else if (AppState.Script.Count > 0)
        {
            StartScript();
        }
    }

    // A scan target from a path: a drive (labelled from the volume list when it
    // is there) or any other folder.
    VolumeEntry EntryFor(string path)
    {
        // Normalized first, so the drive-root test and the comparison with the volume list both
        // see the same form.
        var norm = TextRules.NormalizeRoot(path);
        var entry = new VolumeEntry
        {
            Path = norm,
            Folder = !TextRules.IsDriveRoot(norm),
            Label = "",
        };
        // A folder defaults to its base name. Any volume whose normalized path matches overrides
        // the label, and the last match wins.
        if (entry.Folder) entry.Label = TextRules.BaseName(norm);
        foreach (var v in StartView.Volumes)
        {
            if (AppSettings.SamePath(TextRules.NormalizeRoot(v.Path), norm)) entry.Label = v.Label;
        }
        // A label still empty, such as an unlisted drive root, falls back to the normalized path
        // itself.
        if (entry.Label.Length == 0) entry.Label = norm;
        return entry;
    }

    // --scale: the root gets a render transform and is sized so that, once
    // scaled, it fills the client area.
    void ApplyScaleOverride()
    {
        // Does nothing without --scale, and before the root has a XamlRoot.
        int n = AppState.Cli.Scale;
        if (n <= 0 || Root.XamlRoot is null) return;
        double rasterization = Root.XamlRoot.RasterizationScale;
        if (rasterization <= 0) return; // before the system DPI is known
        // The requested scale relative to the one XAML already applies: --scale 150 gives 1.5 on a
        // 100 % display and 0.75 on a 200 % display.
        double s = (n / 100.0) / rasterization;
        Root.RenderTransform = new ScaleTransform { ScaleX = s, ScaleY = s };
        // Client pixels go to DIPs and are then divided by s, so the scaled root fills the client
        // area: 1920 px at rasterization 1 with s 1.5 gives 1280, which renders back at 1920.
        Root.Width = AppWindow.ClientSize.Width / rasterization / s;
        Root.Height = AppWindow.ClientSize.Height / rasterization / s;
    }

    // The title bar insets are in pixels; the columns take them in the root's units.
    void UpdateTitleBarInsets()
    {
        // With --scale, the root's units are the override scale, because the transform makes up
        // for rasterization. Otherwise the rasterization scale is used, or DPI/96 before XamlRoot
        // exists. A 138-pixel inset at 150 % gives a 92-unit column.
        double divisor = AppState.Cli.Scale > 0
            ? AppState.Cli.Scale / 100.0
            : Root.XamlRoot?.RasterizationScale ?? Win32.GetDpiForWindow(hwnd) / 96.0;
        // Guards against a zero or negative divisor.
        if (divisor <= 0) divisor = 1;
        LeftInsetColumn.Width = new GridLength(AppWindow.TitleBar.LeftInset / divisor);
        RightInsetColumn.Width = new GridLength(AppWindow.TitleBar.RightInset / divisor);
    }

    internal void SetWindowTitle(string title)
    {
        // Title is the window's own title, and TitleText is the custom bar drawn into the extended
        // title area.
        Title = title;
        TitleText.Text = title;
    }

    internal void RefreshVolumes()
    {
        // Synchronous read; RefreshVolumesInBackground reads on a worker.
        StartView.SetVolumes(AppState.Session.ListVolumes(AppState.Settings));
    }

    // Reads the volume list on a worker and shows it when it lands.
    internal async void RefreshVolumesInBackground()
    {
        // Settings and session are read on the UI thread before Task.Run hands them to the worker.
        // After the await, SetVolumes runs back on the UI thread.
        var appSettings = AppState.Settings;
        var session = AppState.Session;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var volumes = await Task.Run(() => session.ListVolumes(appSettings));
        // Logs the worker's read time and the time spent showing the list separately.
        double queried = watch.Elapsed.TotalMilliseconds;
        StartView.SetVolumes(volumes);
        Log.Debug($"ui: start list read in {queried:0} ms (worker), " +
                  $"shown in {watch.Elapsed.TotalMilliseconds - queried:0.0} ms");
    }

    /// <summary>
    /// Switches between the start page (false) and the map page (true) and always leaves settings.
    /// Focus moves only while the welcome is closed, since the welcome holds focus while open.
    /// </summary>
    internal void ShowPage(bool main)
    {
        showingMain = main;
        showingSettings = false;
        SettingsView.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        StartView.Visibility = main ? Visibility.Collapsed : Visibility.Visible;
        MainView.Visibility = main ? Visibility.Visible : Visibility.Collapsed;
        // The start page shows the progress: bring it up to date when it is shown.
        if (!main) StartView.UpdateProgress();
        // The title names the surveyed location only when the map page is requested and has an
        // outcome.
        if (main && MainView.Outcome != null)
        {
            SetWindowTitle(MainView.Outcome.Label + " – SpaceMap");
            if (!WelcomeView.IsOpen) MainView.FocusMap();
        }
        else
        {
            SetWindowTitle("SpaceMap");
            if (!WelcomeView.IsOpen) StartView.FocusFirst();
        }
    }

    internal bool WelcomeOpen => WelcomeView.IsOpen;

    // The welcome does not open over itself or over another dialog.
    internal void ShowWelcome()
    {
        // Does not open over itself or over a dialog on the map or settings page.
        if (WelcomeView.IsOpen || MainView.DialogOpen || SettingsView.DialogOpen) return;
        var facts = new WelcomeFacts(MainPage.ThreeDAvailable,
            Native.TrashAvailable() == 1, MainPage.TrashName);
        // The element that had focus is handed to the welcome; OnWelcomeClosed later reads
        // FocusRestored to learn whether it got focus back.
        var focus = Root.XamlRoot != null ? FocusManager.GetFocusedElement(Root.XamlRoot) as UIElement : null;
        WelcomeView.Open(facts, MapTheme, focus);
    }

    void OnWelcomeClosed(string how)
    {
        // Saved only on the first close, so later F1 openings do not rewrite settings.
        if (!AppState.Settings.WelcomeSeen)
        {
            AppState.Settings.WelcomeSeen = true;
            AppState.SaveSettings();
        }
        // If the welcome could not return focus, focus falls to the current page.
        if (!WelcomeView.FocusRestored)
        {
            if (showingSettings) SettingsView.ScrollTo("");
            else if (showingMain && MainView.Outcome != null) MainView.FocusMap();
            else StartView.FocusFirst();
        }
        // The map page gets its baseline question now that the welcome no longer covers it, as
        // CloseSettings does for settings.
        if (showingMain && !showingSettings) MainView.AskBaseline();
    }

    internal void ShowStart()
    {
        RefreshVolumes();
        ShowPage(false);
    }

    internal void ShowSettings(string section)
    {
        // Repeat calls only switch sections; the page switch, title and log happen once per
        // opening, and showingMain is left as it was.
        if (!showingSettings)
        {
            showingSettings = true;
            StartView.Visibility = Visibility.Collapsed;
            MainView.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Visible;
            SetWindowTitle("Settings – SpaceMap");
            Log.Info("settings opened");
        }
        SettingsView.Open(section);
    }

    internal void CloseSettings()
    {
        if (!showingSettings) return;
        // Returns to the map page only when it has an outcome, otherwise to the start page.
        ShowPage(showingMain && MainView.Outcome != null);
        // A scan that ended behind the settings (or behind the welcome over them) could not ask
        // for its baseline: the map page asks now that it is shown again.
        if (showingMain) MainView.AskBaseline();
    }

    internal void OnSettingsChanged()
    {
        OnThemeChanged();
        MainView.ApplySettings();
    }

    internal Func<int, (Brush, Brush, Brush)> MainVerdicts => MainView.VerdictColors;

    // ----- Folder picking
    internal async Task<string?> PickFolder(string commit)
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            CommitButtonText = commit,
        };
        // The folder picker expects at least one file type filter.
        picker.FileTypeFilter.Add("*");
        // A desktop window must be tied to the picker through its handle before the picker can be
        // shown.
        InitializeWithWindow.Initialize(picker, hwnd);
        try
        {
            var folder = await picker.PickSingleFolderAsync();
            // A cancelled pick and a folder with an empty path both come back as null.
            return folder == null || folder.Path.Length == 0 ? null : folder.Path;
        }
        catch (Exception ex)
        {
            Log.Error("folder picker failed: " + ex.Message);
            return null;
        }
    }

    // ----- Scanning
    internal void StartScan(VolumeEntry entry)
    {
        var session = AppState.Session;
        // Guards here as well as in the callers, because a scan may have begun while a picker was
        // open.
        if (session.Busy) return; // one scan at a time
        // A folder scan is remembered in the settings.
        if (entry.Folder)
        {
            // The folder is remembered and saved even if the session then refuses to start.
            AppState.Settings.RememberFolder(entry.Path);
            AppState.SaveSettings();
        }
        var started = session.Start(entry.Path, entry.Label, entry.Folder, AppState.Settings);
        if (started) scanTimer.Start();
        // --screenshot-during-scan: one capture, armed once a scan has started.
        if (started && AppState.Cli.ScreenshotDuringScan.Length > 0 && !liveShotArmed)
        {
            liveShotArmed = true;
            DispatcherQueue.TryEnqueue(async () =>
            {
                await Task.Delay(Math.Max(1, AppState.Cli.AtMs));
                await CaptureDuringScan();
            });
        }
        // The start page is shown whether or not the scan started, since it carries either the
        // progress or the error.
        StartView.UpdateProgress();
        MainView.UpdateBusy();
        ShowPage(false);
        if (!started) StartView.ShowError("The survey could not start", session.Error);
    }

    // Same folder again (F5).
    internal void Rescan()
    {
        // Needs a shown outcome and an idle session, and reuses that outcome's root, label and
        // folder flag.
        var o = MainView.Outcome;
        if (o == null || AppState.Session.Busy) return;
        StartScan(new VolumeEntry { Path = o.Root, Label = o.Label, Folder = o.Folder });
    }

    internal void CancelScan() => AppState.Session.Cancel();

    internal async Task ChooseFolder()
    {
        if (AppState.Session.Busy) return;
        var path = await PickFolder("Survey");
        if (path != null) StartScan(EntryFor(path));
    }

    // ----- Live map mid-scan
    // Ask the session for the tree built so far and show it in place. A snapshot
    // that lands after the scan has ended is disposed, not shown.
    internal async void ShowMapSoFar()
    {
        var s = AppState.Session;
        // Only the first load moves off the start card; later ones keep the user
        // where they are.
        bool first = s.SnapshotCount == 0 || MainView.Outcome is not { Partial: true }
            || !AppSettings.SamePath(MainView.Outcome.Root, s.ScanRoot);
        // A null result means no snapshot request was made; otherwise progress and the partial
        // state are refreshed before the await.
        var pending = s.Snapshot();
        if (pending == null) return;
        StartView.UpdateProgress();
        MainView.UpdatePartial();
        var o = await pending;
        // The scan may have finished while this was being read.
        if (o == null) return;
        // Once the scan has ended or its finishing task is set, this older tree must not cover the
        // final outcome, so it is disposed.
        if (!s.Busy || finishing != null)
        {
            o.Dispose();
            return;
        }
        // !first tells the map page to replace the partial map in place instead of treating this
        // as a new outcome.
        MainView.ShowOutcome(o, !first);
        if (!first) return;
        if (!showingSettings) ShowPage(true);
        // When the session's Live is false, the first snapshot counts as the map being ready and
        // runs OnMainReady.
        if (!s.Live) OnMainReady();
    }

    // The --screenshot-during-scan capture, then the process ends like the
    // plain --screenshot runs do, taking the scan with it.
    async Task CaptureDuringScan()
    {
        var s = AppState.Session;
        Log.Info($"screenshot during scan at {s.ScanElapsedMs} ms: {(s.Busy ? "scanning" : "scan ended")}, " +
                 $"{s.Progress.Files} files, {s.SnapshotCount} live snapshots");
        await Capture(AppState.Cli.ScreenshotDuringScan);
        // Closes only under --quit when no --screenshot or script remains to close the window
        // later; the cancel ends the running scan first.
        if (AppState.Cli.Quit && AppState.Cli.Screenshot.Length == 0 && AppState.Script.Count == 0)
        {
            s.Cancel();
            Close();
        }
    }

    void OnScanTick()
    {
        // Taken before the tick, so UiWatch times the whole tick, including any exception path
        // through the finally block.
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        try { ScanTick(); } finally { uiWatch?.Tick(started); }
    }

    void ScanTick()
    {
        var s = AppState.Session;
        if (finishing != null) return;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // A live snapshot is requested before polling, and the timestamps around each part feed
        // UiWatch's breakdown.
        if (s.LiveDue) ShowMapSoFar();
        long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Null while the scan runs; once it ends, the task that AfterScan awaits.
        var done = s.Poll(AppState.Settings);
        long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Start-page progress is updated only while that page is visible, or always with legacy
        // panels.
        if (!showingMain || MainPage.LegacyPanels) StartView.UpdateProgress();
        long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
        MainView.UpdatePartial();
        uiWatch?.Parts(t0, t1, t2, t3, System.Diagnostics.Stopwatch.GetTimestamp());
        if (done == null) return;
        scanTimer.Stop();
        // Set before AfterScan starts, so snapshots, later ticks and wait-scan all see that a
        // finish is underway. AfterScan continues on its own after its first await.
        finishing = done;
        StartView.UpdateProgress();
        AfterScan(done);
    }

    /// <summary>
    /// Awaits the session's finishing task, clears finishing, then acts on the final phase: Done
    /// shows the outcome, Cancelled and Failed mark the map stopped.
    /// </summary>
    async Task AfterScan(Task changed)
    {
        await changed;
        finishing = null;
        var s = AppState.Session;
        // A partial map from the live snapshots may already be on screen: the
        // finished survey replaces it below.
        bool mapAlive = s.Phase == Phase.Done && s.Live && MainView.Outcome is { Partial: true }
            && !MainPage.LegacyPanels;
        if (!mapAlive) MainView.UpdateBusy();
        StartView.UpdateProgress();
        switch (s.Phase)
        {
            case Phase.Done:
                var o = s.TakeOutcome();
                // The finished outcome replaces the partial map in place only when both have the
                // same root.
                bool replacingPartial = s.Live && MainView.Outcome is { Partial: true } shown
                    && o != null && AppSettings.SamePath(shown.Root, o.Root);
                // Live scans get a closing animation whose length LiveMap derives from the scan's
                // elapsed time; other scans get 0.
                int tween = s.Live ? LiveMap.FinalTweenMs(s.ScanElapsedMs) : 0;
                if (MainPage.LegacyPanels) RefreshVolumes();
                if (o != null) MainView.ShowOutcome(o, replacingPartial, tween);
                else if (mapAlive) MainView.UpdateBusy();
                if (!MainPage.LegacyPanels)
                    MainView.AfterPanels("start list", RefreshVolumesInBackground);
                // The replay follows the tween by 50 ms (a 400 ms tween gives 450 ms), or comes at
                // 650 ms without a tween.
                if (o != null) MainView.ScheduleReplay(tween > 0 ? tween + 50 : 650);
                if (!showingSettings) ShowPage(true);
                // OnMainReady and the baseline question wait until the map page reports its panels
                // settled.
                await MainView.PanelsSettled;
                OnMainReady();
                MainView.AskBaseline();
                break;
            case Phase.Cancelled:
                MainView.MarkStopped();
                // A cancelled scan returns to the map only if an earlier outcome is still there
                // and settings are closed.
                if (MainView.Outcome != null && !showingSettings) ShowPage(true);
                break;
            case Phase.Failed:
                MainView.MarkStopped();
                // A failure leaves the start page showing the session's error.
                StartView.ShowError("The survey failed", s.Error);
                break;
        }
    }

    // ----- Theme
    void OnThemeChanged()
    {
        // ThemeOverrideOf reports through valid whether --theme was recognized; an unrecognized
        // value is warned about once and the returned choice is used.
        var requested = AppSettings.ThemeOverrideOf(AppState.Cli.Theme, out var valid);
        if (!valid && !themeWarned)
        {
            themeWarned = true;
            Log.Warn("--theme " + AppState.Cli.Theme + ": SpaceMap is dark only (night, or contrast for tests); using night");
        }
        // High contrast feeds into the map theme choice and switches the caption buttons to the
        // legacy title bar theme.
        MapTheme = MapThemes.Pick(requested, HighContrast);
        AppWindow.TitleBar.PreferredTheme = HighContrast
            ? TitleBarTheme.Legacy : TitleBarTheme.UseDefaultAppMode;
        // Every page, and the welcome when it is open, re-applies the new theme.
        StartView.ApplyTheme();
        MainView.ApplyTheme();
        SettingsView.Refresh();
        if (WelcomeView.IsOpen) WelcomeView.ApplyTheme(MapTheme);
        Log.Info("theme: " + (HighContrast ? "contrast" : IsDark ? "dark" : "light") +
                 ", map " + MapThemes.IdOf(MapTheme));
    }

    /// <summary>
    /// Runs the post-scan actions once per process: the --screenshot capture, and a script that had
    /// to wait for --scan to finish.
    /// </summary>
    void OnMainReady()
    {
        if (mainReadyOnce) return;
        mainReadyOnce = true;
        var cli = AppState.Cli;
        if (cli.Screenshot.Length > 0)
        {
            // Set synchronously: the script continuation runs in this very callback
            // (OnMainReady is reached from the timer tick via AfterScan), and the
            // --quit the automation sent must find out there is a capture coming.
            screenshotPending = true;
            DispatcherQueue.TryEnqueue(async () =>
            {
                // Waits at least 1 ms, or --after ms, before capturing.
                await Task.Delay(Math.Max(1, cli.AfterMs));
                await Capture(cli.Screenshot);
                // Cleared only once the capture has run, so a script that ends mid-capture
                // leaves the close to this callback.
                screenshotPending = false;
                // While a script is still running, its end does the closing, finding
                // screenshotPending cleared.
                if (cli.Quit && !scriptRunning) Close();
            });
        }
        // Scripts without --scan start from Start; with --scan they start only here, against the
        // finished map.
        if (AppState.Script.Count > 0 && !scriptRunning && cli.Scan.Length > 0)
            StartScript();
    }

    void StartScript()
    {
        scriptRunning = true;
        scriptPos = 0;
        // Real mouse input is blocked during the script; the script's end releases it unless a
        // --screenshot still needs the map.
        MainView.Map.IgnoreMouse = true;
        scriptTimer.Start();
    }

    // Let the map settle, then give it a moment to draw.
    async Task<bool> Capture(string path)
    {
        // The map is settled only when it is the current page, and then drawing gets 250 ms before
        // the capture.
        if (showingMain) MainView.Map.Settle();
        await Task.Delay(250);
        return CaptureNow(path);
    }

    bool CaptureNow(string path)
    {
        // Captures immediately, without settling, and logs the result either way.
        bool ok = Win32.CaptureWindowPng(hwnd, path);
        if (ok) Log.Info("screenshot " + path);
        else Log.Error("screenshot failed: " + path);
        return ok;
    }

    // ----- Automation
    async Task AutomationStep()
    {
        // A capture can outlast the 30 ms tick, so later ticks return until the running step
        // finishes.
        if (inStep) return; // a capture may outlast the 30 ms timer tick
        inStep = true;
        try { await AutomationStepCore(); }
        finally { inStep = false; }
    }

    async Task AutomationStepCore()
    {
        var now = Environment.TickCount64;
        // Both Wait and the 30 ms pause after each command work through this one deadline.
        if (now < waitUntil) return;
        var s = AppState.Session;

        if (waitingScan)
        {
            // The scan counts as over only when the session is idle, no finishing task is pending,
            // and the phase is final.
            bool over = !s.Busy && finishing == null && s.Phase is Phase.Done or Phase.Cancelled or Phase.Failed;
            // A Done scan also needs the map page ready; Cancelled and Failed count as settled at
            // once.
            bool settled = over && (s.Phase != Phase.Done || MainView.Ready);
            if (!settled)
            {
                // On timeout, the error is logged and the script carries on with the next command.
                if (now < waitScanDeadline) return;
                Log.Error("automation: wait-scan timed out");
            }
            waitingScan = false;
        }

        var script = AppState.Script;
        if (scriptPos >= script.Count)
        {
            scriptTimer.Stop();
            scriptRunning = false;
            if (AppState.Cli.Screenshot.Length == 0) MainView.Map.IgnoreMouse = false;
            Log.Info("automation finished");
            // Under --quit, the window closes here unless the screenshot is still pending; the
            // screenshot callback closes it in that case.
            if (AppState.Cli.Quit && !screenshotPending) Close();
            return;
        }
        // The position advances before the command runs, so Wait and WaitScan, which return early,
        // are not repeated.
        var cmd = script[scriptPos++];
        var host = MainView.Map;
        Log.Info($"automation line {cmd.Line}");
        switch (cmd.Kind)
        {
            case CommandKind.Hover:
                host.InjectPointer(Sm.PointerMove, cmd.X, cmd.Y);
                break;
            case CommandKind.Click:
                host.InjectPointer(Sm.PointerDown, cmd.X, cmd.Y, 0, 1);
                host.InjectPointer(Sm.PointerUp, cmd.X, cmd.Y, 0, 1);
                break;
            case CommandKind.DblClick:
                // A double click sends a second down/up pair with 2 as the last argument, where
                // the first pair has 1; a right click puts 1 in place of 0 in the argument before
                // it.
                host.InjectPointer(Sm.PointerDown, cmd.X, cmd.Y, 0, 1);
                host.InjectPointer(Sm.PointerUp, cmd.X, cmd.Y, 0, 1);
                host.InjectPointer(Sm.PointerDown, cmd.X, cmd.Y, 0, 2);
                host.InjectPointer(Sm.PointerUp, cmd.X, cmd.Y, 0, 2);
                break;
            case CommandKind.RClick:
                host.InjectPointer(Sm.PointerDown, cmd.X, cmd.Y, 1, 1);
                host.InjectPointer(Sm.PointerUp, cmd.X, cmd.Y, 1, 1);
                break;
            case CommandKind.Leave:
                host.InjectPointer(Sm.PointerLeave, 0, 0);
                break;
            case CommandKind.HoverTile:
            case CommandKind.ClickTile:
            {
                // The tile is looked up by its text; a missing tile is logged, the command is
                // skipped, and the script goes on.
                if (!MainView.TileCenter(cmd.Text, out var tx, out var ty))
                {
                    Log.Error($"automation line {cmd.Line}: no tile for \"{cmd.Text}\"");
                    break;
                }
                host.InjectPointer(Sm.PointerMove, tx, ty);
                Log.Info($"automation: {cmd.Text} at {tx:0},{ty:0} hovers node {MainView.HoveredNode()}");
                if (cmd.Kind == CommandKind.ClickTile)
                {
                    host.InjectPointer(Sm.PointerDown, tx, ty, 0, 1);
                    host.InjectPointer(Sm.PointerUp, tx, ty, 0, 1);
                }
                break;
            }
            case CommandKind.Key:
            {
                int vk = AutomationScript.KeyCode(cmd.Text);
                // KeyF5 stands for a rescan of the current root, not a key press.
                if (vk == AutomationScript.KeyF5) Rescan();
                else host.InjectKey(vk, cmd.Modifiers);
                break;
            }
            case CommandKind.Wait:
                // Returning here skips the 30 ms default, so the command's own delay replaces it.
                waitUntil = Environment.TickCount64 + cmd.Number;
                return;
            case CommandKind.Screenshot:
                await Capture(cmd.Text);
                break;
            case CommandKind.ScreenshotNow:
                CaptureNow(cmd.Text);
                break;
            case CommandKind.Mapshot:
                host.Settle();
                host.Screenshot(cmd.Text);
                break;
            case CommandKind.Scan:
                StartScan(EntryFor(cmd.Text));
                break;
            case CommandKind.WaitScan:
                waitingScan = true;
                // The deadline is the command's number in ms from now, and the first check comes
                // 200 ms later.
                waitScanDeadline = Environment.TickCount64 + cmd.Number;
                waitUntil = Environment.TickCount64 + 200;
                return;
            case CommandKind.Focus:
                MainView.ZoomTo(cmd.Text);
                break;
            case CommandKind.ZoomOut:
                MainView.ZoomOut();
                break;
            case CommandKind.Compare:
                if (!MainView.PressCompare(cmd.Number))
                    Log.Error($"automation line {cmd.Line}: no compare chip {cmd.Number}");
                break;
            case CommandKind.CompareAt:
                if (!MainView.CompareWithSurvey(cmd.Text))
                    Log.Error($"automation line {cmd.Line}: no earlier survey {cmd.Text}");
                break;
            case CommandKind.Changes:
                MainView.SetShowChanges(cmd.Text == "on");
                break;
            case CommandKind.Replay:
                if (!MainView.ReplayChanges(cmd.Number))
                    Log.Error($"automation line {cmd.Line}: nothing to replay");
                break;
            case CommandKind.Guide:
                MainView.OpenGuideDialog();
                break;
            case CommandKind.CloseDialog:
                MainView.CloseDialog();
                SettingsView.CloseDialog();
                break;
            case CommandKind.View:
            {
                if (showingSettings) CloseSettings();
                if (cmd.Number == 4) // blocks in 3D
                {
                    MainView.SetView(ViewMode.Blocks);
                    MainView.Set3D(true, true);
                }
                else if (!MainView.SetView((ViewMode)cmd.Number))
                    Log.Error($"automation line {cmd.Line}: view {cmd.Text} is not available");
                break;
            }
            case CommandKind.View3d:
            {
                if (showingSettings) CloseSettings();
                // An unavailable 3D mode is logged, but Set3D is still called with the requested
                // state.
                if (!MainPage.ThreeDAvailable)
                    Log.Error($"automation line {cmd.Line}: 3D is not available");
                MainView.Set3D(cmd.Text == "on", true);
                break;
            }
            case CommandKind.Rotate:
            {
                // Rotation needs the map page with settings closed, 3D on, a mode other than the
                // list, and a host View other than 0.
                if (!showingMain || showingSettings || !MainView.Map3D
                    || MainView.Mode == ViewMode.List || host.View == 0)
                {
                    // A 2D map or the table list ignores the drag.
                    Log.Warn($"automation line {cmd.Line}: rotate needs a map in 3D");
                    break;
                }
                // Drags from the map centre: first a 6 DIP step in the drag's direction, then on
                // to the centre plus twice X, so X = 30 ends 60 DIPs to the right.
                float cxd = (float)(host.WidthDip / 2), cyd = (float)(host.HeightDip / 2);
                float endX = cxd + cmd.X * 2;
                host.InjectPointer(Sm.PointerDown, cxd, cyd, 0, 1);
                host.InjectPointer(Sm.PointerMove, cxd + (cmd.X >= 0 ? 6f : -6f), cyd, 0, 0);
                host.InjectPointer(Sm.PointerMove, endX, cyd, 0, 0);
                host.InjectPointer(Sm.PointerUp, endX, cyd, 0, 1);
                Log.Info("automation: rotate " +
                    cmd.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " degrees");
                break;
            }
            case CommandKind.Mark:
                MainView.MarkPath(cmd.Text);
                break;
            case CommandKind.Clear:
                MainView.AutomationClear();
                break;
            case CommandKind.Settings:
                ShowSettings(cmd.Text);
                break;
            case CommandKind.Snapshot:
                ShowMapSoFar();
                break;
            case CommandKind.Stop:
                CancelScan();
                break;
            case CommandKind.ListSort:
                MainView.SetListSort(cmd.Number, (int)cmd.X);
                break;
            case CommandKind.Scroll:
                MainView.ScrollPane(cmd.Number, cmd.X > 0);
                break;
            case CommandKind.Start:
                ShowStart();
                break;
            case CommandKind.Welcome:
                if (!WelcomeView.IsOpen)
                    Log.Error($"automation line {cmd.Line}: the welcome is not open");
                else if (cmd.Number == 0) WelcomeView.GoNext();
                else if (cmd.Number == 1) WelcomeView.GoBack();
                else WelcomeView.Close("automation");
                break;
            case CommandKind.Resize:
            {
                // Effective pixels at the scale in use (the --scale override included).
                double scale = AppState.Cli.Scale > 0
                    ? AppState.Cli.Scale / 100.0
                    : Win32.GetDpiForWindow(hwnd) / 96.0;
                AppWindow.Resize(new Windows.Graphics.SizeInt32(
                    (int)Math.Round(cmd.X * scale), (int)Math.Round(cmd.Y * scale)));
                Log.Info($"automation: window {cmd.X:0} x {cmd.Y:0} epx");
                break;
            }
            case CommandKind.Ribbon:
                if (showingSettings) CloseSettings();
                // Ribbon commands need the Main page.
                if (!showingMain || !MainView.RibbonCommand(cmd.Text, cmd.Number))
                    Log.Error($"automation line {cmd.Line}: ribbon {cmd.Text} needs the Main page");
                break;
            case CommandKind.Log:
                Log.Info("automation: " + cmd.Text);
                break;
            case CommandKind.Quit:
                // Moving to the end stops any further command. Quit closes at once, without
                // waiting for a pending screenshot.
                scriptPos = script.Count;
                scriptTimer.Stop();
                Close();
                return;
        }
        // Gives XAML 30 ms to react before the next command.
        waitUntil = Environment.TickCount64 + 30; // let XAML react
    }

    void OnClosed()
    {
        // Stops both timers, cancels any running scan and releases the map page.
        scanTimer.Stop();
        scriptTimer.Stop();
        AppState.Session.Cancel();
        MainView.Release();
    }

    // --verbose: logs UI-thread stalls and slow scan ticks.
    sealed class UiWatch
    {
        /// <summary>
        /// A repeating 10 ms tick; a much longer gap between ticks means the UI thread was held up.
        /// </summary>
        readonly DispatcherQueueTimer timer;
        long last = System.Diagnostics.Stopwatch.GetTimestamp();
        int gen0 = GC.CollectionCount(0);
        int gen1 = GC.CollectionCount(1);
        int gen2 = GC.CollectionCount(2);
        string parts = "";

        public UiWatch(DispatcherQueue queue)
        {
            timer = queue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(10);
            timer.IsRepeating = true;
            timer.Tick += (_, _) => OnTick();
            timer.Start();
        }

        void OnTick()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Converts the Stopwatch tick difference to milliseconds. A gap over 40 ms, or any
            // gen-2 collection since the last tick, is logged with the collection counts, for
            // example a 55 ms gap.
            double gap = (now - last) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            last = now;
            int c0 = GC.CollectionCount(0);
            int c1 = GC.CollectionCount(1);
            int c2 = GC.CollectionCount(2);
            if (gap > 40 || c2 != gen2)
                Log.Debug($"ui: thread held up {gap:0} ms (GCs since: gen0 {c0 - gen0}, gen1 {c1 - gen1}, gen2 {c2 - gen2})");
            gen0 = c0;
            gen1 = c1;
            gen2 = c2;
        }

        static double Ms(long from, long to) =>
            (to - from) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// Holds the current scan tick's breakdown: snapshot, poll, start-page update and
        /// partial-line update.
        /// </summary>
        public void Parts(long t0, long t1, long t2, long t3, long t4)
        {
            parts = $" (snapshot {Ms(t0, t1):0.0}, poll {Ms(t1, t2):0.0}, start page {Ms(t2, t3):0.0}, line {Ms(t3, t4):0.0})";
        }

        public void Tick(long start)
        {
            double took = Ms(start, System.Diagnostics.Stopwatch.GetTimestamp());
            // Logs ticks slower than 8 ms and then clears the breakdown, so it never carries over
            // to the next tick; ticks that return early log without one.
            if (took > 8)
                Log.Debug($"ui: scan tick took {took:0.0} ms{parts}");
            parts = "";
        }
    }
}
