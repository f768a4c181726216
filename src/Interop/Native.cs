/*
 * Binds each export of the native core as a static extern, and lets the program load the core's
 * DLL from its own folder first. UseBundledLibrary registers a resolver for this assembly, so it
 * has to run before the first call into any binding, because the runtime resolves a library on
 * first use. Handles come back as nint and are passed to later calls; each kind that a create,
 * start, load, open or annotate call returns has its own free export here. Struct arguments go by
 * pointer, so callers take the address of a local or pin an array. Text comes back either as a
 * borrowed byte pointer or through a buffer and capacity the caller lends.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SpaceMap.Interop;

/// <summary>
/// The native core's exports, one binding per call (native/include/spacemap.h). Strings go in
/// as zero-terminated UTF-8; handles are nint, 0 when a call failed (NativeStrings.LastError
/// says why).
/// </summary>
internal static unsafe class Native
{
    /// <summary>
    /// The name every DllImport here names, and the only one the resolver answers for; the runtime
    /// adds the platform's extension itself when it probes the default search.
    /// </summary>
    const string Lib = "spacemap";

    /// <summary>
    /// Loads spacemap from beside the program when a copy is bundled there, before the
    /// default search could find another one on the path.
    /// </summary>
    public static void UseBundledLibrary()
    {
        // The resolver applies only to DllImports declared in this assembly. The runtime allows
        // one resolver per assembly, and a second SetDllImportResolver call throws, so calling
        // UseBundledLibrary twice fails.
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, assembly, searchPath) =>
        {
            // Returning 0 hands the name back to the default search, so any other library an
            // import of this assembly names still loads normally.
            if (name != Lib) return 0;
            // AppContext.BaseDirectory is the program's folder, not the working directory, so
            // launching from another directory still finds the bundled copy.
            var bundled = Path.Combine(AppContext.BaseDirectory, "spacemap.dll");
            // A missing file or a failed load also returns 0, and the default search then looks
            // for spacemap wherever the system would.
            return File.Exists(bundled) && NativeLibrary.TryLoad(bundled, out var handle) ? handle : 0;
        });
    }

    // Runtime.
    [DllImport(Lib, EntryPoint = "sm_init")] public static extern int Init(SmInitOptions* options);
    [DllImport(Lib, EntryPoint = "sm_shutdown")] public static extern void Shutdown();
    [DllImport(Lib, EntryPoint = "sm_version")] public static extern uint Version();
    /// <summary>
    /// LPUTF8Str strings are marshalled as zero-terminated UTF-8 copies that live for the duration
    /// of the call, matching the core's char* parameters.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_log")] public static extern void Log(int level, [MarshalAs(UnmanagedType.LPUTF8Str)] string message);
    /// <summary>
    /// Returns a pointer the core owns, not a copy; NativeStrings.LastError turns it into a managed
    /// string, and a null pointer reads as "".
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_last_error")] public static extern byte* LastError();

    // Formatting: fill calls (NativeStrings.Call).
    [DllImport(Lib, EntryPoint = "sm_format_size")] public static extern int FormatSize(long bytes, int units, int compact, byte* buf, nuint cap);
    /// <summary>
    /// Like FormatSize, each format call writes at most cap bytes into buf and returns the text's
    /// full length. For example, with Call's first 256-byte buffer, a return of 300 makes Call lend
    /// a 301-byte buffer and read 300 bytes from it.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_format_size_scaled")] public static extern int FormatSizeScaled(long bytes, long scaleOf, int units, int flags, byte* buf, nuint cap);
    [DllImport(Lib, EntryPoint = "sm_format_delta")] public static extern int FormatDelta(long bytes, int units, int flags, byte* buf, nuint cap);
    [DllImport(Lib, EntryPoint = "sm_format_count")] public static extern int FormatCount(long n, byte* buf, nuint cap);
    [DllImport(Lib, EntryPoint = "sm_format_short_date")] public static extern int FormatShortDate(long unixMs, byte* buf, nuint cap);
    [DllImport(Lib, EntryPoint = "sm_format_clock")] public static extern int FormatClock(double seconds, byte* buf, nuint cap);

    // Themes and disks.
    [DllImport(Lib, EntryPoint = "sm_theme_by_id")] public static extern int ThemeById([MarshalAs(UnmanagedType.LPUTF8Str)] string id, SmTheme* theme);
    [DllImport(Lib, EntryPoint = "sm_disk_space_of")] public static extern int DiskSpaceOf([MarshalAs(UnmanagedType.LPUTF8Str)] string path, SmDiskSpace* space);
    /// <summary>
    /// cap counts the SmVolume entries the caller's array holds, not bytes.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_volume_list")] public static extern int VolumeList(SmVolume* volumes, int cap);

    // Scanner.
    [DllImport(Lib, EntryPoint = "sm_scan_start")] public static extern nint ScanStart([MarshalAs(UnmanagedType.LPUTF8Str)] string root, SmScanOptions* options);
    [DllImport(Lib, EntryPoint = "sm_scan_poll")] public static extern int ScanPoll(nint scan, SmScanProgress* progress);
    [DllImport(Lib, EntryPoint = "sm_scan_poll_live")] public static extern int ScanPollLive(nint scan, SmScanLiveHint* hint);
    [DllImport(Lib, EntryPoint = "sm_scan_snapshot")] public static extern nint ScanSnapshot(nint scan);
    [DllImport(Lib, EntryPoint = "sm_scan_cancel")] public static extern int ScanCancel(nint scan);
    [DllImport(Lib, EntryPoint = "sm_scan_take_tree")] public static extern nint ScanTakeTree(nint scan, SmScanStats* stats);
    /// <summary>
    /// Unlike the format calls, this buffer's capacity is an int rather than nuint.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_scan_error")] public static extern int ScanError(nint scan, byte* buf, int cap);
    [DllImport(Lib, EntryPoint = "sm_scan_free")] public static extern void ScanFree(nint scan);

    // Tree.
    [DllImport(Lib, EntryPoint = "sm_tree_get_arrays")] public static extern int TreeGetArrays(nint tree, SmTreeArrays* arrays);
    /// <summary>
    /// TreeRootPath and TreeName return borrowed pointers, which NativeStrings.FromUtf8 reads,
    /// while TreePath and TreeRelativePath fill a buffer the caller lends.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_tree_root_path")] public static extern byte* TreeRootPath(nint tree);
    [DllImport(Lib, EntryPoint = "sm_tree_name")] public static extern byte* TreeName(nint tree, int id);
    [DllImport(Lib, EntryPoint = "sm_tree_path")] public static extern int TreePath(nint tree, int id, byte* buf, int cap);
    [DllImport(Lib, EntryPoint = "sm_tree_relative_path")] public static extern int TreeRelativePath(nint tree, int id, byte* buf, int cap);
    [DllImport(Lib, EntryPoint = "sm_tree_free")] public static extern void TreeFree(nint tree);

    // Surveys and their store.
    [DllImport(Lib, EntryPoint = "sm_survey_from_tree")] public static extern nint SurveyFromTree(nint tree, SmSurveyMeta* meta);
    [DllImport(Lib, EntryPoint = "sm_survey_load")] public static extern nint SurveyLoad([MarshalAs(UnmanagedType.LPUTF8Str)] string file);
    [DllImport(Lib, EntryPoint = "sm_survey_get_meta")] public static extern int SurveyGetMeta(nint survey, SmSurveyMeta* meta);
    [DllImport(Lib, EntryPoint = "sm_survey_free")] public static extern void SurveyFree(nint survey);
    [DllImport(Lib, EntryPoint = "sm_store_open")] public static extern nint StoreOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);
    [DllImport(Lib, EntryPoint = "sm_store_free")] public static extern void StoreFree(nint store);
    [DllImport(Lib, EntryPoint = "sm_store_stats")] public static extern int StoreStats(nint store, long* count, long* bytes);
    [DllImport(Lib, EntryPoint = "sm_store_clear")] public static extern int StoreClear(nint store);
    /// <summary>
    /// rootPath is passed as raw bytes, so the caller pins a NativeStrings.Utf8Z array, whose last
    /// byte is the terminating zero.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_store_list")] public static extern int StoreList(nint store, byte* rootPath, SmSurveyRef* refs, int cap);
    [DllImport(Lib, EntryPoint = "sm_store_save")] public static extern int StoreSave(nint store, nint survey, SmSurveyRetention* retention, SmSurveyRef* saved);
    [DllImport(Lib, EntryPoint = "sm_pick_baseline")] public static extern int PickBaseline(SmSurveyRef* refs, int count, int compareWith, long nowMs);

    // Diff.
    [DllImport(Lib, EntryPoint = "sm_diff_compare")] public static extern nint DiffCompare(nint before, nint after, long threshold, int sizeBasis);
    [DllImport(Lib, EntryPoint = "sm_diff_free")] public static extern void DiffFree(nint diff);
    [DllImport(Lib, EntryPoint = "sm_diff_headline")] public static extern int DiffHeadline(nint diff, SmHeadline* headline);
    [DllImport(Lib, EntryPoint = "sm_diff_deltas")] public static extern int DiffDeltas(nint diff, SmDirDelta* deltas, int cap);

    // Field guide, protected set, clearing.
    [DllImport(Lib, EntryPoint = "sm_guide_create")] public static extern nint GuideCreate([MarshalAs(UnmanagedType.LPUTF8Str)] string platform, [MarshalAs(UnmanagedType.LPUTF8Str)] string home, int includeDeveloper);
    [DllImport(Lib, EntryPoint = "sm_guide_free")] public static extern void GuideFree(nint guide);
    [DllImport(Lib, EntryPoint = "sm_guide_rules")] public static extern int GuideRules(nint guide, SmGuideRuleInfo* rules, int cap);
    [DllImport(Lib, EntryPoint = "sm_guide_annotate")] public static extern nint GuideAnnotate(nint guide, nint tree);
    [DllImport(Lib, EntryPoint = "sm_marks_ids")] public static extern int MarksIds(nint marks, int* ids, int cap);
    /// <summary>
    /// Returns 0 and fills rule when the node has a field guide rule; MainPage.EntryOf treats any
    /// other return as no entry.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_marks_rule_of")] public static extern int MarksRuleOf(nint marks, int id, SmGuideRuleInfo* rule);
    [DllImport(Lib, EntryPoint = "sm_marks_count")] public static extern int MarksCount(nint marks);
    [DllImport(Lib, EntryPoint = "sm_marks_free")] public static extern void MarksFree(nint marks);
    [DllImport(Lib, EntryPoint = "sm_protected_create")] public static extern nint ProtectedCreate([MarshalAs(UnmanagedType.LPUTF8Str)] string platform, [MarshalAs(UnmanagedType.LPUTF8Str)] string home);
    [DllImport(Lib, EntryPoint = "sm_protected_free")] public static extern void ProtectedFree(nint set);
    [DllImport(Lib, EntryPoint = "sm_clearing_create")] public static extern nint ClearingCreate(nint tree, nint marks, nint set, int partial);
    [DllImport(Lib, EntryPoint = "sm_clearing_free")] public static extern void ClearingFree(nint clearing);
    /// <summary>
    /// MainPage.Target reads the return as 0, 1 or 2: neither markable nor marked, markable, or
    /// already marked.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_clearing_target")] public static extern int ClearingTarget(nint clearing, int id);
    /// <summary>
    /// Returns 0 on success. On a refusal the core's reason is in LastError, which MainPage shows
    /// in the tray.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_clearing_mark")] public static extern int ClearingMark(nint clearing, int id);
    [DllImport(Lib, EntryPoint = "sm_clearing_unmark")] public static extern int ClearingUnmark(nint clearing, int id);
    /// <summary>
    /// MainPage calls this twice: first with null and 0 to learn how many items are marked, then
    /// with an array of that length.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_clearing_marked")] public static extern int ClearingMarked(nint clearing, SmMarkedItem* items, int cap);
    /// <summary>
    /// The marked total as the core counts it; the tray and the Clear dialog show it.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_clearing_marked_bytes")] public static extern long ClearingMarkedBytes(nint clearing);
    /// <summary>
    /// paths is an array of count pointers to zero-terminated UTF-8 strings, of the kind
    /// NativeStrings.Utf8Z builds; results is the buffer for the outcomes.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_trash_paths")] public static extern int TrashPaths(byte** paths, int count, SmClearResult* results);
    [DllImport(Lib, EntryPoint = "sm_delete_paths")] public static extern int DeletePaths(byte** paths, int count, SmClearResult* results);
    [DllImport(Lib, EntryPoint = "sm_trash_available")] public static extern int TrashAvailable();

    // The map view.
    [DllImport(Lib, EntryPoint = "sm_view_three_d_available")] public static extern int ViewThreeDAvailable();
    /// <summary>
    /// Takes the surface description by pointer and returns 0 on failure, with the reason in
    /// LastError, which MapHost.Fit logs.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_create")] public static extern nint ViewCreate(SmViewDesc* desc);
    [DllImport(Lib, EntryPoint = "sm_view_free")] public static extern void ViewFree(nint view);
    /// <summary>
    /// The sizes are physical pixels and scale is the DIP-to-pixel factor; MapHost derives both
    /// from its DIP size and XamlRoot.RasterizationScale.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_resize")] public static extern int ViewResize(nint view, uint widthPx, uint heightPx, float scale);
    /// <summary>
    /// Each set call hands the view another handle or struct; after a new view is made, the page
    /// sets all of them again when MapHost raises ViewCreated.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_set_tree")] public static extern int ViewSetTree(nint view, nint tree);
    [DllImport(Lib, EntryPoint = "sm_view_set_diff")] public static extern int ViewSetDiff(nint view, nint diff);
    [DllImport(Lib, EntryPoint = "sm_view_set_marks")] public static extern int ViewSetMarks(nint view, nint marks);
    [DllImport(Lib, EntryPoint = "sm_view_set_theme")] public static extern int ViewSetTheme(nint view, SmTheme* theme);
    [DllImport(Lib, EntryPoint = "sm_view_set_options")] public static extern int ViewSetOptions(nint view, SmViewOptions* options);
    [DllImport(Lib, EntryPoint = "sm_view_zoom_to")] public static extern int ViewZoomTo(nint view, int node);
    [DllImport(Lib, EntryPoint = "sm_view_zoom_out")] public static extern int ViewZoomOut(nint view);
    [DllImport(Lib, EntryPoint = "sm_view_zoom_root")] public static extern int ViewZoomRoot(nint view);
    /// <summary>
    /// Coordinates are DIPs relative to the control, as MapHost sends them.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_pointer")] public static extern int ViewPointer(nint view, SmPointerEvent* e);
    /// <summary>
    /// A positive return means the view took the key, and MapHost then marks the KeyDown as
    /// handled.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_key")] public static extern int ViewKey(nint view, SmKeyEvent* e);
    /// <summary>
    /// Returns 1 while it wrote an event; MapHost drains the queue after each input until the call
    /// returns anything else.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_next_event")] public static extern int ViewNextEvent(nint view, SmViewEvent* e);
    [DllImport(Lib, EntryPoint = "sm_view_tiles")] public static extern int ViewTiles(nint view, SmViewTile* tiles, int cap);
    [DllImport(Lib, EntryPoint = "sm_view_settle")] public static extern int ViewSettle(nint view);
    [DllImport(Lib, EntryPoint = "sm_view_replay")] public static extern int ViewReplay(nint view, int spanMs);
    /// <summary>
    /// The renderer and adapter names come back in fixed byte buffers, which NativeStrings.Fixed
    /// reads up to their sizes.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_status")] public static extern int ViewStatus(nint view, SmViewStatus* status);
    /// <summary>
    /// Returns Sm.Ok on success, as MapHost.Screenshot checks.
    /// </summary>
    [DllImport(Lib, EntryPoint = "sm_view_screenshot")] public static extern int ViewScreenshot(nint view, [MarshalAs(UnmanagedType.LPUTF8Str)] string pngPath);
}
