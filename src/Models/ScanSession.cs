/*
 * Runs one native disk or folder scan as a phased state machine that the page drives by calling
 * Start once and then Poll repeatedly, with Snapshot calls in between whenever LiveDue holds. When
 * a poll sees the scan complete, Finish runs on a worker: it turns the tree into a survey, saves
 * it to the survey store, lists the earlier ones, compares and annotates, and the page collects
 * the result with TakeOutcome. The store handle is shared by the UI thread and worker tasks, so
 * every use of it is guarded by storeLock. The scan handle, snapshotTask and Phase change only on
 * the UI thread or in continuations posted back to it. TextRules shapes paths and sizes for
 * display, and Welcome works out the welcome dialog's pages and navigation from the command line
 * and settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using SpaceMap.Interop;

namespace SpaceMap.Models;

/// <summary>
/// One scan and its outcome, as a state machine the page polls.
/// </summary>
internal sealed class ScanSession
{
    /// <summary>
    /// Taken around every native store call, because HistoryOf and Finish use the store from worker
    /// threads while Close, StoreStats and StoreClear use it from the UI thread.
    /// </summary>
    private readonly object storeLock = new();
    /// <summary>
    /// Native store handle: zero before Open succeeds and after Close, and every store method
    /// checks it under the lock.
    /// </summary>
    private nint store;
    /// <summary>
    /// Native scan handle: nonzero from a successful Start until the Poll that sees the scan end,
    /// or until Close.
    /// </summary>
    private nint scan;
    /// <summary>
    /// Root, label and folder flag of the latest Start; Snapshot and Poll copy them into locals
    /// before handing work to a worker.
    /// </summary>
    private string root = "";
    private string label = "";
    private bool folder;

    /// <summary>
    /// Empty until Start or the scan fails; it then holds the native error text.
    /// </summary>
    public string Error { get; private set; } = "";
    /// <summary>
    /// Last successful native poll, reset to default by Start.
    /// </summary>
    public SmScanProgress Progress;

    private readonly LivePolicy policy = new();
    /// <summary>
    /// Non-null while a snapshot worker runs; it blocks Poll and further snapshots, and only the
    /// continuation on the UI context clears it.
    /// </summary>
    private Task<Outcome> snapshotTask;
    /// <summary>
    /// Settings captured at Start for snapshots; Snapshot falls back to defaults if it is still
    /// null.
    /// </summary>
    private AppSettings scanSettings;
    private long scanStartedMs;
    // The backlog the native scan reported during its last poll; the decision to
    // copy again rests on this rather than on a fresh native call per frame.
    private LiveSample sample;

    public Phase Phase { get; private set; }

    public unsafe string CurrentPath
    {
        // Pins the progress field so the fixed-size path buffer from the last poll can be read
        // through a pointer.
        get { fixed (byte* p = Progress.CurrentPath) return NativeStrings.Fixed(p, 1024); }
    }

    public string ScanRoot => root;
    public string ScanLabel => label;
    public bool ScanFolder => folder;

    /// <summary>
    /// Set by Poll's continuation when Finish succeeds; TakeOutcome hands it over once.
    /// </summary>
    public Outcome Outcome { get; private set; }

    /// <summary>
    /// -1 means unknown: folder scans, or a disk whose space query failed or reported zero total.
    /// </summary>
    public long ScanUsed { get; private set; } = -1;
    /// <summary>
    /// Start refuses while busy, so Finishing also keeps a second scan out until the outcome is
    /// ready.
    /// </summary>
    public bool Busy => Phase is Phase.Scanning or Phase.Finishing;

    /// <summary>
    /// Any value other than "gib" falls back to GB units.
    /// </summary>
    public static int UnitsOf(AppSettings s) => s.Units == "gib" ? Sm.UnitsGib : Sm.UnitsGb;
    /// <summary>
    /// Any value other than "logical" falls back to allocated size.
    /// </summary>
    public static int ModeOf(AppSettings s) => s.SizeMode == "logical" ? Sm.SizeLogical : Sm.SizeAllocated;

    public bool Open(string surveysDir)
    {
        // Does nothing if the folder already exists. Directory errors throw here instead of
        // returning false.
        Directory.CreateDirectory(surveysDir);
        store = Native.StoreOpen(surveysDir);
        if (store == 0) { Log.Error($"cannot open the survey store {surveysDir}: {NativeStrings.LastError()}"); return false; }
        Log.Info($"surveys in {surveysDir}");
        return true;
    }

    public void Close()
    {
        // Gives a running snapshot up to three seconds to finish before its scan handle is freed.
        // A faulted snapshot does not stop the close, and after the timeout the close goes ahead
        // regardless.
        try { snapshotTask?.Wait(3_000); } catch (AggregateException) { }
        if (scan != 0) { Native.ScanFree(scan); scan = 0; }
        // Freed under the lock so no worker is inside a store call, and the zero handle makes
        // later store methods return early.
        lock (storeLock) { Native.StoreFree(store); store = 0; }
    }

    public unsafe bool StoreStats(out long count, out long bytes)
    {
        // Native results land in locals, so both out values are assigned on every path, starting
        // at zero.
        long c = 0, b = 0;
        // The store call only runs while a store is open. Otherwise rc keeps Sm.EState and the
        // method returns false.
        int rc = Sm.EState;
        lock (storeLock) { if (store != 0) rc = Native.StoreStats(store, &c, &b); }
        count = c; bytes = b;
        // An Sm.EUnimplemented result is not logged, although it still returns false.
        if (rc != 0 && rc != Sm.EUnimplemented) Log.Error($"sm_store_stats failed: {NativeStrings.LastError()}");
        return rc == 0;
    }

    public unsafe bool StoreClear()
    {
        // Unlike StoreStats, an Sm.EUnimplemented result is logged here as a failure.
        int rc = Sm.EState;
        lock (storeLock) { if (store != 0) rc = Native.StoreClear(store); }
        if (rc != 0) Log.Error($"sm_store_clear failed: {NativeStrings.LastError()}");
        else Log.Info("survey history cleared");
        return rc == 0;
    }

    /// <summary>
    /// The outcome is cleared as it is returned, so a second call gets null until the next scan
    /// finishes.
    /// </summary>
    public Outcome TakeOutcome() { var o = Outcome; Outcome = null; return o; }

    /// <summary>
    /// The Start page's list: the core's disks, then the remembered folders, each with its
    /// history from the store.
    /// </summary>
    public unsafe List<VolumeEntry> ListVolumes(AppSettings settings)
    {
        var list = new List<VolumeEntry>();
        // The first call passes no buffer and only asks for the count of disks.
        var n = Native.VolumeList(null, 0);
        if (n > 0)
        {
            var rows = new SmVolume[n];
            fixed (SmVolume* p = rows)
            {
                // The list is capped at the first count in case a disk arrived in between.
                n = Math.Min(Native.VolumeList(p, n), n);
                for (var i = 0; i < n; i++)
                    list.Add(new VolumeEntry
                    {
                        Path = NativeStrings.Fixed(p[i].Path, 1024), Label = NativeStrings.Fixed(p[i].Label, 128),
                        Kind = p[i].Kind, Capacity = p[i].Capacity, FreeBytes = p[i].Free,
                    });
            }
        }
        // A copy: on the worker, the UI thread may remember a folder while this reads.
        foreach (var f in settings.Folders.ToArray())
        {
            // Folder entries come after the disks. Their label is the last path segment, and their
            // capacity stays unset if the space query fails.
            var entry = new VolumeEntry { Path = f, Label = TextRules.BaseName(f), Folder = true };
            SmDiskSpace space;
            // Free space is what Finish records too: the space available to the user.
            if (Native.DiskSpaceOf(f, &space) == 0) { entry.Capacity = space.Total; entry.FreeBytes = space.Available; }
            list.Add(entry);
        }
        var compareWith = AppSettings.CompareWithCode(settings.CompareWith);
        // Every entry, disk or folder, gets its history under the normalized root, so "C:" looks
        // up the same key as "C:\". Each lookup takes storeLock separately.
        foreach (var v in list) v.History = HistoryOf(TextRules.NormalizeRoot(v.Path), compareWith, ModeOf(settings));
        return list;
    }

    private unsafe VolumeHistory HistoryOf(string rootPath, int compareWith, int mode)
    {
        var h = new VolumeHistory();
        // Held throughout, so Finish's retention cannot drop a file between the list and the load.
        lock (storeLock)
        {
            // With the store closed, the entry gets an empty history rather than an error.
            if (store == 0) return h;
            var key = NativeStrings.Utf8Z(rootPath);
            SmSurveyRef[] refs;
            string newest;
            fixed (byte* k = key)
            {
                var n = Native.StoreList(store, k, null, 0);
                // No surveys, or a failed count, leaves the history empty.
                if (n <= 0) return h;
                refs = new SmSurveyRef[n];
                // The count is capped at the first call's size so refs is never overrun. The
                // newest file is read from the first row, which the logic below takes as the most
                // recent.
                fixed (SmSurveyRef* p = refs) { h.SurveyCount = Math.Min(Native.StoreList(store, k, p, n), n); newest = NativeStrings.Fixed(p->File, 1024); }
            }
            if (h.SurveyCount == 0) return h;
            // The first row's time is the last scan time shown even when there is nothing to
            // compare.
            h.LastAtMs = refs[0].Meta.ScannedAtUnixMs;
            // A single survey has no earlier one, so no delta can be computed.
            if (h.SurveyCount < 2) return h;

            // The newest survey plays the current one, and the rest its earlier ones, so the
            // baseline and the change are the ones the map would show after that scan.
            var o = new Outcome { Survey = Native.SurveyLoad(newest), Mode = mode };
            // Every survey but the newest goes in as earlier: with SurveyCount 4, refs[1], refs[2]
            // and refs[3].
            o.Earlier.AddRange(refs[1..h.SurveyCount]);
            // A load failure keeps the count and last time but leaves the delta unset.
            if (o.Survey == 0) Log.Error($"cannot load survey {newest}: {NativeStrings.LastError()}");
            else if (o.CompareWith(o.PickBaseline(compareWith)).HasValue)
            {
                SmHeadline headline;
                // Only a successful headline fills in the delta, its start time and the largest
                // part's name.
                if (Native.DiffHeadline(o.Diff, &headline) == 0)
                {
                    h.Delta = headline.Total;
                    h.DeltaSinceMs = headline.SinceUnixMs;
                    if (headline.Count > 0) { var part = headline.Part(0); h.Mostly = NativeStrings.Fixed(part.Name, 256); }
                }
            }
            // No return sits between creating o and this line, so the loaded survey is disposed
            // here on every normal path.
            o.Dispose();
        }
        return h;
    }

    public unsafe bool Start(string rootPath, string displayLabel, bool isFolder, AppSettings settings)
    {
        // A finished, failed or cancelled session can start again; only Scanning and Finishing
        // refuse.
        if (Busy) return false;
        root = TextRules.NormalizeRoot(rootPath);
        // An empty label falls back to the base name, so a drive root "D:\" is labelled "D:".
        label = displayLabel.Length == 0 ? TextRules.BaseName(root) : displayLabel;
        folder = isFolder;
        Error = "";
        Progress = default;
        ScanUsed = -1;
        SmDiskSpace space;
        // Used space is Total minus Free, so 500 GB total with 120 GB free gives 380 GB. Elsewhere
        // capacity pairs with Available instead.
        if (!isFolder && Native.DiskSpaceOf(root, &space) == 0 && space.Total > 0)
            ScanUsed = space.Total - space.Free;

        var home = Log.HomeDir();
        var skips = new List<byte[]>();
        foreach (var s in settings.SkipFolders)
        {
            // Tilde expansion: "~" becomes the home folder, and "~/Cache/tmp" becomes home +
            // "\Cache\tmp". Anything else, including "~name", passes through unchanged.
            var resolved = s == "~" ? home
                : s.StartsWith("~/", StringComparison.Ordinal) || s.StartsWith("~\\", StringComparison.Ordinal)
                    ? home + s[1..].Replace('/', '\\')
                    : s;
            skips.Add(NativeStrings.Utf8Z(resolved));
        }
        var handles = new GCHandle[skips.Count];
        var pointers = new byte*[skips.Count];
        try
        {
            // Each UTF-8 buffer is pinned so its address stays valid while ScanStart reads the
            // pointer array. The pins last only until ScanStart returns.
            for (var i = 0; i < skips.Count; i++) { handles[i] = GCHandle.Alloc(skips[i], GCHandleType.Pinned); pointers[i] = (byte*)handles[i].AddrOfPinnedObject(); }
            // Pins the pointer array itself for the duration of the call.
            fixed (byte** exclude = pointers)
            {
                var options = new SmScanOptions
                {
                    StayOnDevice = settings.StayOnDevice ? 1 : 0,
                    UseDefaultExclusions = 1,
                    CountHardLinksOnce = settings.CountHardLinksOnce ? 1 : 0,
                    MaxDepth = -1,
                    ProgressIntervalMs = 100,
                    ExcludePaths = skips.Count == 0 ? null : exclude,
                    ExcludeCount = skips.Count,
                };
                scan = Native.ScanStart(root, &options);
            }
        }
        finally
        {
            // Runs even if pinning or ScanStart throws. IsAllocated skips slots that were never
            // pinned.
            foreach (var h in handles) if (h.IsAllocated) h.Free();
        }
        // A failed start sets Phase to Failed with the native error and leaves the handle at zero.
        if (scan == 0) { Error = NativeStrings.LastError(); Phase = Phase.Failed; Log.Error($"cannot start a scan of {root}: {Error}"); return false; }
        Phase = Phase.Scanning;
        scanSettings = settings;
        scanStartedMs = Environment.TickCount64;
        // The pacing policy and the backlog sample restart from this scan's start time.
        policy.Start(scanStartedMs);
        sample = default;
        SnapshotCount = 0;
        Log.Info($"scanning {root} ({label})");
        return true;
    }

    /// <summary>
    /// Build the map out of everything scanned so far, on a worker, while the scan
    /// goes on; pace and then expose whatever arrived. Only one copy runs at a time.
    /// </summary>
    public unsafe Task<Outcome> Snapshot()
    {
        // Returns null rather than a task when there is no scan, the scan is not running or a copy
        // is already in flight, so callers must treat null as nothing started.
        if (scan == 0 || Phase != Phase.Scanning || snapshotTask != null) return null;
        // Values are copied now so the worker never reads fields that the UI thread changes on the
        // next Start or Poll.
        var handle = scan;
        var rootPath = root;
        var displayLabel = label;
        var isFolder = folder;
        var s = scanSettings ?? new AppSettings();
        var units = UnitsOf(s);
        var mode = ModeOf(s);
        var developer = s.IncludeDeveloperFolders;
        var files = Progress.Files;
        var startedMs = Environment.TickCount64;
        // The policy learns when and at what backlog this copy was taken, which paces the next
        // one.
        policy.Taken(startedMs, sample);
        var taken = sample;
        var started = System.Diagnostics.Stopwatch.StartNew();

        snapshotTask = Task.Run(() =>
        {
            var tree = Native.ScanSnapshot(handle);
            // A failed copy yields a null outcome; the continuation below still runs and clears
            // snapshotTask.
            if (tree == 0)
            {
                Log.Error($"sm_scan_snapshot failed: {NativeStrings.LastError()}");
                return null;
            }
            var o = new Outcome
            {
                Tree = tree,
                Root = rootPath,
                Label = displayLabel,
                Folder = isFolder,
                Units = units,
                Mode = mode,
                Partial = true,
                PartialFiles = files,
            };
            SmTreeArrays arrays;
            Native.TreeGetArrays(tree, &arrays);
            o.Arrays = arrays;
            SmDiskSpace space;
            if (Native.DiskSpaceOf(rootPath, &space) == 0) { o.Capacity = space.Total; o.FreeBytes = space.Available; }
            Annotate(o, developer);
            return o;
        });
        // The continuation runs on the caller's synchronization context, so Snapshot must be
        // called from the UI thread. That is also where snapshotTask is cleared, leaving Poll and
        // LiveDue to see the change.
        return snapshotTask.ContinueWith(task => {
            snapshotTask = null;
            var snapshotMs = started.Elapsed.TotalMilliseconds;
            // The elapsed time feeds the policy even when the copy failed.
            policy.Finished(snapshotMs);
            var outcome = task.IsCompletedSuccessfully ? task.Result : null;
            if (outcome is not null)
            {
                SnapshotCount++;
                Log.Info($"map so far #{SnapshotCount} at {startedMs - scanStartedMs} ms: {files} files, {outcome.Arrays.Length} nodes, " +
                    $"{snapshotMs:0} ms (snapshot + outcome), {taken.BigItems} big items; next no sooner than {policy.MinGap} ms");
            }
            return outcome;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Only asks the scan to stop; a later Poll sees the Cancelled state and frees the handle.
    /// </summary>
    public void Cancel() { if (scan != 0) Native.ScanCancel(scan); }

    public int SnapshotCount { get; private set; }
    public bool SnapshotRunning => snapshotTask != null;
    public long ScanElapsedMs => Environment.TickCount64 - scanStartedMs;

    /// <summary>Is the on-screen map out of date enough to build again?</summary>
    public bool LiveDue =>
        Live && scan != 0 && Phase == Phase.Scanning && snapshotTask == null &&
        policy.Due(Environment.TickCount64, sample);

    // Live may be switched off mid-scan; the setting is set from the UI thread.
    public bool Live { get; set; } = true;

    private static unsafe LiveSample SampleOf(nint scan, in SmScanProgress p)
    {
        SmScanLiveHint hint = default;
        // The hint carries its own size, set to the managed struct size before the call.
        hint.StructSize = (uint)sizeof(SmScanLiveHint);
        // On success the backlog takes the larger allocated figure, so hint 3.1 GB against
        // progress 3.0 GB gives 3.1 GB. On failure it reports zero big items and the progress
        // figure.
        return Native.ScanPollLive(scan, &hint) == 0
            ? new(hint.BigItems, Math.Max(hint.Allocated, p.Allocated))
            : new(0, p.Allocated);
    }

    /// <summary>
    /// Collect the scan and build its outcome on a worker before reporting the phase.
    /// </summary>
    public unsafe Task Poll(AppSettings settings)
    {
        if (scan == 0 || Phase != Phase.Scanning) return null;
        // Skipped while a snapshot runs, so the handle the worker is copying from cannot be freed
        // by this poll.
        if (snapshotTask != null) return null;
        SmScanProgress progress;
        var rc = Native.ScanPoll(scan, &progress);
        // A failed poll leaves Progress and Phase unchanged, and the next call retries.
        if (rc != 0) return null;
        Progress = progress;
        sample = SampleOf(scan, in progress);
        // Null means keep polling, a completed task means the phase already changed, and a running
        // task means the outcome is still being built.
        switch ((SmScanState)progress.State)
        {
            case SmScanState.Running: return null;
            case SmScanState.Error:
                // The error text is read from the handle, so it must come before ScanFree.
                Error = NativeStrings.Call((buf, len) => Native.ScanError(scan, (byte*)buf, len));
                Native.ScanFree(scan); scan = 0;
                Phase = Phase.Failed;
                Log.Error($"scan of {root} failed: {Error}");
                return Task.CompletedTask;
            case SmScanState.Cancelled:
                Native.ScanFree(scan); scan = 0;
                Phase = Phase.Cancelled;
                Log.Info($"scan of {root} stopped");
                return Task.CompletedTask;
            // Any state other than running, error or cancelled is treated as complete.
            default:
                SmScanStats stats;
                var tree = Native.ScanTakeTree(scan, &stats);
                Native.ScanFree(scan); scan = 0;
                // If taking the tree fails, the scan is already freed and the phase becomes
                // Failed.
                if (tree == 0) { Error = NativeStrings.LastError(); Phase = Phase.Failed; return Task.CompletedTask; }
                Log.Info($"scan of {root} done: {stats.Files} files, {stats.Dirs} dirs, {stats.Errors} errors in {stats.ElapsedS:0.00} s " +
                    $"({NativeStrings.Fixed(stats.Backend, 32)})");
                // Finishing keeps Busy true and stops further polls until the continuation sets
                // Done or Failed.
                Phase = Phase.Finishing;
                var r = root; var l = label; var f = folder;
                var u = UnitsOf(settings); var m = ModeOf(settings);
                var keep = AppSettings.KeepForMs(settings.KeepSurveysFor);
                var d = settings.IncludeDeveloperFolders;
                var c = AppSettings.CompareWithCode(settings.CompareWith);
                var st = stats;
                // Finish runs on the thread pool. The continuation on the UI context stores the
                // outcome, or marks the scan Failed when Finish returned null or threw.
                return Task.Run(() => Finish(tree, st, r, l, f, u, m, keep, d, c)).ContinueWith(t => {
                    if (t.IsCompletedSuccessfully && t.Result is not null) { Outcome = t.Result; Phase = Phase.Done; }
                    else { if (t.Exception is not null) Log.Error($"outcome failed: {t.Exception.InnerException?.Message}"); Phase = Phase.Failed; }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    // ---------------------------------------------------------------- FINISH ---

    public const long UnchangedBelow = 150_000_000;
    /// <summary>
    /// 1,048,576 bytes, which is 1 MiB, is passed as the survey's MinBytes.
    /// </summary>
    private const long SurveyMinBytes = 1_048_576;

    /// <summary>
    /// Builds the full outcome on a worker and returns null only when the survey cannot be built.
    /// Save failures and missing comparisons still return an outcome.
    /// </summary>
    private unsafe Outcome Finish(nint tree, SmScanStats stats, string rootPath, string displayLabel,
        bool isFolder, int units, int mode, long keepForMs, bool includeDeveloper, int compareWith)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Outcome o = new()
        {
            Tree = tree, Root = rootPath, Label = displayLabel, Folder = isFolder,
            Stats = stats, Units = units, Mode = mode,
        };

        SmTreeArrays arrays;
        Native.TreeGetArrays(tree, &arrays);
        o.Arrays = arrays;
        SmDiskSpace space;
        if (Native.DiskSpaceOf(rootPath, &space) == 0) { o.Capacity = space.Total; o.FreeBytes = space.Available; }

        // The cleanup baseline (150 MB) is not the survey threshold (1 MB).
        SmSurveyMeta meta = default;
        // Label and platform are truncated to fit their fixed fields, and the current UTC time
        // stamps the survey.
        CopyFixed(meta.Label, 128, displayLabel);
        CopyFixed(meta.Platform, 16, "windows");
        meta.ScannedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        meta.Capacity = o.Capacity;
        meta.FreeBytes = o.FreeBytes;
        meta.Cancelled = stats.Cancelled;
        meta.MinBytes = SurveyMinBytes;
        o.Survey = Native.SurveyFromTree(tree, &meta);
        if (o.Survey == 0) { Log.Error($"cannot build the survey: {NativeStrings.LastError()}"); o.Dispose(); return null; }

        // The store is keyed by the tree's own root path for both the listing and the save.
        var key = Native.TreeRootPath(tree);
        lock (storeLock)
        {
            if (store != 0)
            {
                // Listing happens before the save, so Earlier holds only surveys that existed
                // before this scan.
                var earlier = Native.StoreList(store, key, null, 0);
                if (earlier > 0)
                {
                    var refs = new SmSurveyRef[earlier];
                    fixed (SmSurveyRef* p = refs)
                    {
                        var got = Native.StoreList(store, key, p, earlier);
                        // Bounded by both counts so refs is never read past the rows the store
                        // filled.
                        for (var i = 0; i < Math.Min(got, earlier); i++) o.Earlier.Add(refs[i]);
                    }
                }
                // Retention keeps surveys within the time window, at most 200 and at least 2 per
                // root.
                var retention = new SmSurveyRetention { KeepForMs = keepForMs, MaxPerRoot = 200, MinPerRoot = 2 };
                // MinPerRoot keeps a baseline for the trend on any folder scanned before.
                SmSurveyRef saved;
                // A failed save is logged but does not fail the outcome, and Current stays at its
                // default.
                if (Native.StoreSave(store, o.Survey, &retention, &saved) != 0)
                    Log.Error($"cannot save the survey: {NativeStrings.LastError()}");
                else { o.Current = saved; Log.Info($"survey saved: {NativeStrings.Fixed(saved.File, 1024)}"); }
            }
        }

        // The earlier survey the setting picks, compared once the new one is saved.
        if (o.Earlier.Count > 0)
        {
            // Runs only when earlier surveys exist. The diff and baseline handles returned by the
            // comparison are released immediately.
            var compared = o.CompareWith(o.PickBaseline(compareWith));
            if (compared.HasValue)
            {
                var (diff, baseline) = compared.Value;
                Native.DiffFree(diff); Native.SurveyFree(baseline);
            }
        }

        Annotate(o, includeDeveloper);
        // With no marks, the count is logged as zero without a native call.
        Log.Info($"outcome ready in {sw.ElapsedMilliseconds} ms: {o.Earlier.Count} earlier surveys, " +
            $"baseline {o.Baseline}, {(o.Marks == 0 ? 0 : Native.MarksCount(o.Marks))} guide marks");
        return o;
    }

    private unsafe static void Annotate(Outcome o, bool includeDeveloper)
    {
        var tree = o.Tree;
        var home = Log.HomeDir();
        // The guide is built per outcome from the home folder and the developer-folders flag.
        // Marks are only requested if the guide was created.
        o.Guide = Native.GuideCreate("windows", home, includeDeveloper ? 1 : 0);
        if (o.Guide != 0) o.Marks = Native.GuideAnnotate(o.Guide, tree);
        if (o.Marks == 0) { Log.Warn($"field guide unavailable: {NativeStrings.LastError()}"); }
        else
        {
            // At most twelve marked folders are logged, and Math.Min guards against a count larger
            // than the buffer.
            Span<int> ids = stackalloc int[12];
            fixed (int* p = ids)
            {
                var n = Native.MarksIds(o.Marks, p, 12);
                for (var i = 0; i < Math.Min(n, 12); i++)
                {
                    SmGuideRuleInfo rule;
                    // The rule lookup's result is not checked before its id is logged.
                    Native.MarksRuleOf(o.Marks, ids[i], &rule);
                    Log.Info($"field guide: {o.RelativePathOf(ids[i])} ({NativeStrings.Fixed(rule.Id, 64)})");
                }
            }
        }

        // Protection and the clearing model are created even when the guide failed, and the
        // clearing model receives whatever marks exist.
        o.Protect = Native.ProtectedCreate("windows", home);
        o.Clearing = Native.ClearingCreate(tree, o.Marks, o.Protect, o.Partial ? 1 : 0);
        if (o.Clearing == 0) Log.Warn($"clearing model unavailable: {NativeStrings.LastError()}");
    }

    private unsafe static void CopyFixed(byte* dst, int cap, string s)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        // Leaves room for the terminator and backs up over UTF-8 continuation bytes so no
        // character is split. "Café" with cap 5 is five bytes; n goes from 4 to 3 because byte 4
        // continues "é", giving "Caf" plus NUL. The cap must be at least 1.
        var n = Math.Min(bytes.Length, cap - 1);
        while (n > 0 && n < bytes.Length && (bytes[n] & 0xC0) == 0x80) n--;
        for (var i = 0; i < n; i++) dst[i] = bytes[i];
        dst[n] = 0;
    }

}

/// <summary>
/// Text the map and the survey rows put on screen, in one place.
/// </summary>
public static class TextRules
{
    /// <summary>
    /// Keeps the last segments of a slash-separated path: "a/b/c/d" with 2 gives "c/d". A path with
    /// fewer slashes comes back whole, and an empty path gives the name.
    /// </summary>
    public static string TailOf(string relPath, string name, int segments = 2)
    {
        if (relPath.Length == 0) return name;
        var end = relPath.Length;
        for (var i = 0; i < segments; i++)
        {
            if (end == 0) return relPath;
            var slash = relPath.LastIndexOf('/', end - 1);
            if (slash < 0) return relPath;
            end = slash;
        }
        return relPath[(end + 1)..];
    }

    /// <summary>
    /// Parent part of the path, so "a/b/c" gives "a/b". A top-level item, or one whose only slash
    /// comes first, gives the volume name.
    /// </summary>
    public static string LocationOf(string relPath, string volumeName)
    {
        var slash = relPath.LastIndexOf('/');
        return slash > 0 ? relPath[..slash] : volumeName;
    }

    /// <summary>
    /// Counts text elements, not chars, so surrogate pairs and combining marks are never split.
    /// "abcdef" at 4 gives "abc…", while "abcd" at 4 stays whole. A maxChars of 0 or less returns
    /// the text unchanged.
    /// </summary>
    public static string Ellipsize(string text, int maxChars)
    {
        var elements = StringInfo.GetTextElementEnumerator(text);
        var sb = new StringBuilder();
        var count = 0;
        while (elements.MoveNext())
        {
            if (count == maxChars - 1)
            {
                var last = elements.GetTextElement();
                return elements.MoveNext() ? sb.ToString() + "…" : sb.ToString() + last;
            }
            sb.Append(elements.GetTextElement());
            count++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Counts UTF-16 chars and keeps about a third at the front: at 20, head 6 plus "…" plus tail
    /// 13. Below 5 the text is returned as is, however long.
    /// </summary>
    public static string MiddleEllipsis(string text, int maxChars)
    {
        if (text.Length <= maxChars || maxChars < 5) return text;
        var head = (maxChars - 1) / 3;
        var tail = maxChars - 1 - head;
        return text[..head] + "…" + text[^tail..];
    }

    /// <summary>
    /// Unknown verdicts get an empty label.
    /// </summary>
    public static string VerdictLabel(int verdict) => verdict switch
    {
        Sm.VerdictSafe => "Safe to clear",
        Sm.VerdictReview => "Review first",
        Sm.VerdictKeep => "Leave alone",
        _ => "",
    };

    /// <summary>
    /// Bytes per 24×24 DIP square: 1,000,000,000 bytes over 1000×500 DIP is 2,000 per DIP², times
    /// 576 gives 1,152,000. The !(x &gt; 0) form also rejects NaN sizes.
    /// </summary>
    public static long BytesPerSquare(long total, double widthDip, double heightDip, double squareDip = 24)
    {
        if (total <= 0 || !(widthDip > 0) || !(heightDip > 0)) return 0;
        return (long)Math.Round(total / (widthDip * heightDip) * squareDip * squareDip);
    }

    public static bool IsDriveRoot(string path)
    {
        var p = NormalizeRoot(path);
        // "C:", "C:\" and "C:/" all qualify after normalizing, while "C:\Users" does not; the
        // drive letter itself is not checked.
        return p.Length == 3 && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
    }

    /// <summary>
    /// Strips trailing separators but keeps the one after a drive colon: "D:\Data\\" becomes
    /// "D:\Data", "C:\\" becomes "C:\", "C:" gains a backslash, and "/" stays as it is.
    /// </summary>
    public static string NormalizeRoot(string path)
    {
        while (path.Length > 1 && (path[^1] == '\\' || path[^1] == '/'))
        {
            if (path.Length == 3 && path[1] == ':') break;
            path = path[..^1];
        }
        if (path.Length == 2 && path[1] == ':') path += "\\";
        return path;
    }

    public static string BaseName(string path)
    {
        var p = NormalizeRoot(path);
        // A drive root names itself without the separator, so "C:\" gives "C:". Otherwise the text
        // after the last slash of either kind is returned, as in "D:\Data\Photos", which gives
        // "Photos".
        if (p.Length == 3 && p[1] == ':') return p[..2];
        var cut = p.LastIndexOfAny(new[] { '\\', '/' });
        return cut >= 0 ? p[(cut + 1)..] : p;
    }
}

/// <summary>The welcome window's pages. A value, so the text and the buttons it offers
/// can be tested without a window.</summary>
public sealed record WelcomePage(string Title, string Body);

public readonly record struct WelcomeFacts(bool ThreeD, bool TrashAvailable, string TrashName);

public static class Welcome
{
    public const string DialogName = "Welcome to SpaceMap";
    /// <summary>
    /// Must equal the number of pages Pages builds, which is four.
    /// </summary>
    public const int PageCount = 4;

    /// <summary>
    /// A run that will scan or capture things and then quit or ignore the dialog must
    /// not open it, or the next one finds a window waiting for a button that nothing
    /// clicks.
    /// </summary>
    public static bool Unattended(CommandLine c) =>
        c.Scan.Length > 0 || c.Automation.Length > 0 || c.Screenshot.Length > 0
        || c.ScreenshotDuringScan.Length > 0 || c.Quit || !c.LiveMap || c.CrashTest;

    /// <summary>
    /// An explicit welcome flag shows the dialog even on unattended runs. Otherwise it shows only
    /// until WelcomeSeen is set.
    /// </summary>
    public static bool ShowAtStart(CommandLine c, AppSettings s) => c.Welcome || (!Unattended(c) && !s.WelcomeSeen);

    /// <summary>
    /// Clamped for display, so page 7 reads "4 of 4" and page -1 reads "1 of 4".
    /// </summary>
    public static string StepText(int page) => $"{Math.Clamp(page, 0, PageCount - 1) + 1} of {PageCount}";
    public static bool IsLast(int page) => page >= PageCount - 1;
    /// <summary>
    /// Next and Back stop at the ends instead of wrapping.
    /// </summary>
    public static int Next(int page) => Math.Clamp(page + 1, 0, PageCount - 1);
    public static int Back(int page) => Math.Clamp(page - 1, 0, PageCount - 1);
    public static string PrimaryLabel(int page) => IsLast(page) ? "Get started" : "Next";
    public static bool SkipVisible(int page) => !IsLast(page);
    public static bool BackEnabled(int page) => page > 0;

    // What the pages say about this machine. The fourth page names the safe way to
    // remove a folder, and on Windows that is the Recycle Bin.
    public static WelcomePage[] Pages(WelcomeFacts f)
    {
        // An empty trash name falls back to the default bin name.
        var bin = f.TrashName.Length > 0 ? f.TrashName : "Recycle Bin";
        // The 3D sentence appears only when 3D is available; otherwise the page simply omits it.
        var three = f.ThreeD ? "2D | 3D turns any map into blocks whose height is their size (Ctrl+D); drag or press Q and E to turn it. "
                             : "";
        // With a trash available, the text promises a reversible move. Otherwise it describes a
        // permanent delete that asks first.
        var remove = f.TrashAvailable
            ? $"Mark folders for clearing (M) and move them to the {bin} (Del). Nothing is deleted for good unless you choose that in Settings, and SpaceMap never sends your data anywhere."
            : "Mark folders for clearing (M) and delete them (Del): SpaceMap always asks first, and it never sends your data anywhere.";
        // Array order is the page order that StepText, Next and Back count through.
        return new[]
        {
            new WelcomePage("Where did the space go?",
                "SpaceMap draws your disk as a map: every folder is a territory, and the bigger it is, the more room it takes. "
                + "Choose a disk or a folder on the Start page and press Survey. The map fills in while the scan runs."),
            new WelcomePage("Read the map",
                "Switch between Blocks, Rings, Layers and List at the top. " + three
                + "Click a folder to open it, and use the path above the map or Backspace to go back. "
                + "Hatched areas are folders Windows wouldn't let us read."),
            new WelcomePage("See what changed",
                "Every scan is kept as a small survey on this PC. Next time, Show changes colours the map: orange grew, blue shrank, "
                + "the rest stays dark. The headline names the biggest changes, Compare with picks an earlier survey, and the play "
                + "button plays it back."),
            new WelcomePage("Clear with care", "Folders marked ⓘ are in the field guide: it tells you what they are, whether they're safe to clear and how. " + remove),
        };
    }
}
