using System.Runtime.InteropServices;

namespace SpaceMap.Interop;

/// <summary>
/// Hand-ported ABI v1 constants of the native core: stable ints shared
/// across the boundary.
/// </summary>
internal static class Sm
{
    /// <summary>
    /// Sent in SmInitOptions.AbiVersion; every struct layout below must match this ABI revision of
    /// the native core.
    /// </summary>
    public const uint AbiVersion = 1;

    // SmResult -- stable ints across the boundary.
    public const int Ok = 0;
    /// <summary>
    /// Error codes skip -5 and -8; they are fixed values of the native core, not a count, so new
    /// ones must not be renumbered to close the gaps.
    /// </summary>
    public const int EInvalidArgument = -1;
    public const int EBufferTooSmall = -2;
    public const int ENotFound = -3;
    public const int EIo = -4;
    public const int ECancelled = -6;
    public const int EState = -7;
    public const int EGpu = -9;
    public const int EUnsupported = -10;
    public const int EUnimplemented = -11;

    // SmLogLevel.
    public const int LogDebug = 0, LogInfo = 1, LogWarn = 2, LogError = 3;

    // SmInitOptions.GfxFlags.
    public const uint GfxWarp = 0x1;
    public const uint GfxDebug = 0x2;
    public const uint GfxNone = 0x4;

    // SmViewOptions.Units.
    public const int UnitsGb = 0, UnitsGib = 1;
    // SmViewOptions.Mode: the size basis.
    public const int SizeAllocated = 0, SizeLogical = 1;
    /// <summary>
    /// A size change under 50,000,000 bytes counts as no change.
    /// </summary>
    public const long NoChangeBelow = 50_000_000L;

    // Node-flag bits.
    public const byte NodeDir = 0x01, NodeLink = 0x02, NodeError = 0x04,
                      NodeHardLinkDup = 0x08, NodeExcluded = 0x10,
                      NodeDuplicateDir = 0x20, NodePartial = 0x40;

    // SmScanProgress.State.
    public const int ScanRunning = 0, ScanDone = 1, ScanCancelled = 2, ScanFailed = 3;

    // SmVolume.Kind.
    public const int VolumeInternal = 0, VolumeExternal = 1,
                     VolumeRemovable = 2, VolumeNetwork = 3;

    // SmRuleVerdict.
    public const int VerdictSafe = 0, VerdictReview = 1, VerdictKeep = 2;

    // SmViewDesc.SurfaceKind.
    public const int SurfaceHeadless = 0, SurfaceHwnd = 1, SurfaceSwapChainPanel = 2;

    // SmViewOptions.Kind; -1 animate/replay = keep default.
    public const int ViewBlocks = 0, ViewRings = 1, ViewLayers = 2, ViewRelief = 3;
    /// <summary>
    /// -1 leaves the core's own default in place rather than turning animation or replay off.
    /// </summary>
    public const int ViewAnimateDefault = -1, ViewReplayDefault = -1;

    // SmPointerKind.
    public const int PointerMove = 0, PointerDown = 1, PointerUp = 2,
                     PointerLeave = 3, PointerWheel = 4, PointerCancel = 5;

    // SmPointerEvent.Modifiers.
    public const uint ModShift = 0x1;
    /// <summary>
    /// Modifier values are bit flags and may be OR-ed together, e.g. Shift+Ctrl = 0x3.
    /// </summary>
    public const uint ModCtrl = 0x2;
    public const uint ModAlt = 0x4;
    public const uint ModMeta = 0x8;

    // SmKeyKind - keyboard input. SEMANTIC codes, like the pointer's - the
    // app translates its platform's virtual keys.
    public const int KeyNone = 0, KeyLeft = 1, KeyRight = 2, KeyUp = 3, KeyDown = 4,
                     KeyEnter = 5, KeySpace = 6, KeyEscape = 7, KeyBackspace = 8,
                     KeyHome = 9, KeyEnd = 10, KeyTab = 11, KeyPlus = 12, KeyMinus = 13,
                     KeyContextMenu = 14, KeyRotateLeft = 15, KeyRotateRight = 16;

    // Relief view: drag distance per degree of spin.
    public const float ReliefDragDipsPerDegree = 2.0f;

    // SmTarget.Kind.
    public const int TargetNone = 0, TargetNode = 1, TargetOther = 2, TargetFree = 3;

    // SmViewEvent.Kind.
    public const int EventHoverChanged = 1;
    /// <summary>
    /// Event types start at 1, so 0 is not a valid event.
    /// </summary>
    public const int EventSelectionChanged = 2;
    public const int EventFocusChanged = 3;
    public const int EventActivate = 4;
    public const int EventContextMenu = 5;
    public const int EventGuideMarker = 6;

    /// <summary>
    /// Upper bound on the number of headline parts the core fills in.
    /// </summary>
    public const int HeadlineMaxParts = 4;
    // SmClearResult.Outcome.
    public const int ClearTrashed = 0, ClearDeleted = 1, ClearFailed = 2;

    // Sort keys (the visible sortable columns).
    public const int SortName = 0, SortSize = 1, SortChange = 2, SortFiles = 3;
    // Forecast verdicts and compare settings -- the same ints the core carries.
    public const int ForecastFull = 0, ForecastStable = 1, ForecastShrinking = 2, ForecastInsufficient = 3;
    /// <summary>
    /// These, like the forecast verdicts, are the same ints the core stores, so their values must
    /// not change.
    /// </summary>
    public const int ComparePrevious = 0, CompareOneWeekAgo = 1, CompareAskEachTime = 2;
}

// SmClearResult -- the outcome of one delete or trash action; TrashedTo names
// where a trashed item went.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmClearResult
{
    /// <summary>
    /// Holds one of ClearTrashed, ClearDeleted or ClearFailed.
    /// </summary>
    public int Outcome;
    /// <summary>
    /// Fixed byte buffers keep the struct blittable at a fixed size; field order and buffer lengths
    /// must match the native layout exactly, or every later field is read at the wrong offset.
    /// </summary>
    public fixed byte Message[256];
    public fixed byte TrashedTo[1024];
}

// SmDirDelta -- one first-level delta: Path is the child's own path, Name its
// final-name label.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmDirDelta
{
    public fixed byte Path[1024];
    public fixed byte Name[256];
    public long Before;
    public long After;
    /// <summary>
    /// Ints used as booleans, matching the native field width, not a C# bool.
    /// </summary>
    public int IsNew;
    public int IsGone;
}

// SmDiskSpace -- a volume's live capacity.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmDiskSpace
{
    public long Total;
    /// <summary>
    /// Free and Available are kept apart, since the space usable by the caller can be less than the
    /// volume's free space.
    /// </summary>
    public long Free;
    public long Available;
    public fixed byte FsType[32];   // "NTFS", "exFAT", "ReFS", "FAT32", ...
    public fixed byte Label[128];
}

// SmForecast -- a forward projection of a volume's growth.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmForecast
{
    public int Verdict;
    public int PointCount;
    public double BytesPerDay;
    /// <summary>
    /// Read together with Verdict; a day count means something only for ForecastFull.
    /// </summary>
    public long DaysToFull;
    public long TotalDelta;
    public long SpanDays;
}

// SmGuideRuleInfo -- one shipped Guide rule.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmGuideRuleInfo
{
    public fixed byte Id[64];
    public fixed byte Kind[128];
    public int Verdict;
    public fixed byte How[1024];
    public fixed byte ActionId[32];
    public fixed byte ActionLabel[64];
    /// <summary>
    /// An int flag kept at a fixed 4-byte width across the boundary.
    /// </summary>
    public int Developer;
}

// SmInitOptions.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmInitOptions
{
    public uint AbiVersion;
    public int LogLevel;
    /// <summary>
    /// Raw pointer to bytes owned by the caller; the buffer must stay pinned or alive for as long
    /// as the core may read it.
    /// </summary>
    public byte* LogFile;
    public uint GfxFlags;
    /// <summary>
    /// Reserved slots keep the struct size fixed across ABI revisions.
    /// </summary>
    public fixed uint Reserved[8];
}

// SmKeyEvent -- one keyboard press.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmKeyEvent
{
    public int Kind;
    public int Key;
    public uint Modifiers;
}

// SmMarkedItem -- one delete-phase row: verdict badge and the core's
// one-line message.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmMarkedItem
{
    public int Id;
    public fixed byte Name[256];
    public fixed byte Path[1024];
    public long Bytes;
    public int Verdict;
    public fixed byte Message[256];
}

// SmPointerEvent -- Kind/Button are first-class ints.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SmPointerEvent
{
    public int Kind;
    public float X;
    public float Y;
    public int Button;
    /// <summary>
    /// A combination of the Mod* bit flags.
    /// </summary>
    public uint Modifiers;
    /// <summary>
    /// Wheel deltas carry meaning only for PointerWheel events.
    /// </summary>
    public float WheelDx;
    public float WheelDy;
    public int PointerType;
    public int Clicks;
}
