/*
 * Plain structs for exchanging data with native code about scans, themes, volumes, saved surveys,
 * the rendered view, tree arrays and the change headline. Every field is a value type, an inline
 * fixed buffer or a raw pointer, and flags are ints, so each struct stays blittable and can be
 * passed by pointer or copied as one block of memory. Text travels as bytes in fixed-size buffers,
 * and nothing here converts, measures or checks it.
 */
namespace SpaceMap.Interop;

internal struct SmScanLiveHint
{
    public uint StructSize;

    /// <summary>
    /// Together with StructSize this fills eight bytes, so under sequential layout BigItems starts
    /// on an eight-byte boundary with no implicit padding.
    /// </summary>
    public uint Reserved;

    public long BigItems;

    public long LargestRecent;

    public long DirsDone;

    public long Allocated;
}

internal struct SmTheme
{
    public uint Bg;

    public uint Surface;

    public uint Raised;

    public uint Line;

    public uint Ink;

    public uint Muted;

    public uint Accent;

    public uint AccentInk;

    public uint Grew;

    public uint GrewText;

    public uint Shrank;

    public uint NeutralTile;

    public uint Sea;

    public uint SeaLine;

    public uint HatchGround;

    public uint Frame;

    public uint SwitchOff;

    public uint Danger;

    public uint VerdictSafeBg;

    public uint VerdictSafeFg;

    public uint VerdictReviewBg;

    public uint VerdictReviewFg;

    public uint VerdictKeepBg;

    public uint VerdictKeepFg;

    public uint ControlLine;

    public uint InkSoft;

    public uint Faint;

    public uint Hover;

    public uint GrewInk;

    public uint ShrankInk;

    public uint TileLine;

    /// <summary>
    /// Six colours held inline. Indexing a fixed buffer needs an unsafe context and is not
    /// bounds-checked, so indices must stay within 0 to 5.
    /// </summary>
    public unsafe fixed uint Category[6];

    /// <summary>
    /// An int rather than a bool because bool is not blittable, while int keeps the struct copyable
    /// as raw memory. The other int flags below follow the same rule.
    /// </summary>
    public int IsDark;

    /// <summary>
    /// Id and Name are raw byte buffers of 24 and 32 bytes. No length field travels with them, so
    /// turning them into strings depends on how the native side fills them.
    /// </summary>
    public unsafe fixed byte Id[24];

    public unsafe fixed byte Name[32];
}

internal struct SmUsagePoint
{
    public long AtUnixMs;

    public long Used;
}

internal struct SmScanStats
{
    public double ElapsedS;

    public long Files;

    public long Dirs;

    public long Links;

    public long Errors;

    public long HardLinkDups;

    public long Excluded;

    public long DuplicateDirs;

    public unsafe fixed byte Backend[32];

    public int HasAllocatedSizes;

    public int HasHardLinkDetection;

    public int Cancelled;
}

internal struct SmVolume
{
    /// <summary>
    /// The 1024 and 128 inline bytes make this struct over a kilobyte, so every by-value copy or
    /// assignment moves both buffers whole.
    /// </summary>
    public unsafe fixed byte Path[1024];

    public unsafe fixed byte Label[128];

    public int Kind;

    public long Capacity;

    public long Free;
}

internal struct SmViewEvent
{
    public int Kind;

    public SmTarget Target;

    public float X;

    public float Y;
}

internal struct SmSurveyMeta
{
    public unsafe fixed byte RootPath[1024];

    public unsafe fixed byte Label[128];

    public long ScannedAtUnixMs;

    public unsafe fixed byte Platform[16];

    public long Capacity;

    public long FreeBytes;

    public long TotalAllocated;

    public long TotalLogical;

    public long FileCount;

    public long DirCount;

    public int Cancelled;

    public long MinBytes;

    public int FormatVersion;
}

internal struct SmSurveyRef
{
    public unsafe fixed byte File[1024];

    /// <summary>
    /// Embeds a whole SmSurveyMeta by value, so one record carries two 1024-byte path buffers plus
    /// the meta's label and platform bytes.
    /// </summary>
    public SmSurveyMeta Meta;
}

internal struct SmScanOptions
{
    public int StayOnDevice;

    public int UseDefaultExclusions;

    public int CountHardLinksOnce;

    public int MaxDepth;

    public uint ProgressIntervalMs;

    /// <summary>
    /// Points at ExcludeCount byte pointers, one per excluded path. The struct owns neither that
    /// array nor the strings, so both must stay allocated for as long as the native side may read
    /// them.
    /// </summary>
    public unsafe byte** ExcludePaths;

    public int ExcludeCount;
}

internal struct SmViewDesc
{
    public int SurfaceKind;

    /// <summary>
    /// Pointer-sized, so the same field fits both 32-bit and 64-bit processes.
    /// </summary>
    public nint NativeHandle;

    public uint WidthPx;

    public uint HeightPx;

    public float Scale;

    public int Vsync;
}

internal struct SmViewOptions
{
    public int ShowChanges;

    public int ShowLabels;

    public int ShowMarkers;

    public int Units;

    public int Mode;

    public float TextScale;

    public int Kind;
}

internal struct SmScanProgress
{
    public int State;

    public long Files;

    public long Dirs;

    public long Links;

    public long Errors;

    public long Logical;

    public long Allocated;

    public double ElapsedS;

    public unsafe fixed byte CurrentPath[1024];
}

internal struct SmProtectedEntry
{
    public unsafe fixed byte Path[1024];

    public unsafe fixed byte Reason[256];
}

internal struct SmSurveyRetention
{
    public long KeepForMs;

    public int MaxPerRoot;

    public int MinPerRoot;
}

internal struct SmViewStatus
{
    public int SurfaceOk;

    public int DeviceLost;

    public int Warp;

    public unsafe fixed byte Renderer[64];

    public unsafe fixed byte Adapter[128];

    public unsafe fixed byte LastError[256];

    public uint WidthPx;

    public uint HeightPx;

    public float Scale;

    public double LastFrameMs;

    public ulong Frames;

    public ulong SceneRenders;
}

internal struct SmTreeArrays
{
    /// <summary>
    /// Gives the number of entries in the parallel arrays below. The struct frees nothing: its
    /// pointers borrow memory held elsewhere, and that memory must outlive every read made through
    /// them.
    /// </summary>
    public int Length;

    public unsafe long* Logical;

    public unsafe long* Allocated;

    public unsafe int* Parent;

    public unsafe int* ChildStart;

    public unsafe int* ChildCount;

    public unsafe int* ChildOrder;

    public unsafe uint* FileCount;

    public unsafe uint* DirCount;

    public unsafe byte* Flags;
}

internal struct SmScanOptionsEx
{
    public uint StructSize;

    public int Threads;
}

internal struct SmSlice
{
    public int NodeId;

    public int IsOther;

    public long Bytes;

    public long FileCount;
}

internal struct SmViewTile
{
    public SmTarget Target;

    public float X;

    public float Y;

    public float W;

    public float H;

    public int Depth;

    public int ParentTile;
}

/// <summary>
/// What a view event or a tile points at: the Sm.Target* kind and, for a node, its id.
/// </summary>
internal struct SmTarget
{
    public int Kind;

    public int Node;
}

/// <summary>
/// The diff's headline: what changed since the baseline's date, and the up to
/// Sm.HeadlineMaxParts folders that carry most of it.
/// </summary>
internal struct SmHeadline
{
    public long SinceUnixMs;

    public long Total;

    public int Count;

    /// <summary>
    /// Four inline parts, the native array's layout; C# allows no fixed buffer of structs.
    /// </summary>
    public SmDirDelta Part0, Part1, Part2, Part3;

    /// <summary>
    /// Indices 0 to 2 map to their parts, and every other index, negative or above 3, falls to
    /// Part3. For example, Part(7) and Part(-1) both return Part3, so no index is rejected and
    /// loops should be bounded by Count.
    /// </summary>
    public readonly SmDirDelta Part(int i) => i switch
    {
        0 => Part0,
        1 => Part1,
        2 => Part2,
        _ => Part3,
    };
}

/// <summary>
/// A scan's state as ScanSession.Poll reads it: Sm.ScanRunning (nothing to collect yet),
/// ScanDone, ScanCancelled, ScanFailed.
/// </summary>
internal enum SmScanState
{
    /// <summary>
    /// Each value comes from Sm's constants, so a raw state int from native code casts straight to
    /// this enum. An int that matches none of them still casts without error but names no member.
    /// </summary>
    Running = Sm.ScanRunning,
    Done = Sm.ScanDone,
    Cancelled = Sm.ScanCancelled,
    Error = Sm.ScanFailed,
}
