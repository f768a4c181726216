/* spacemap: SpaceMap's native core. The whole C ABI, version 1.
 *
 * Every struct here is, field for field, the one in src/Interop/Ffi.cs and Sm.cs: sequential
 * layout, natural alignment, fixed char buffers holding zero-terminated UTF-8. Reordering or
 * resizing a field breaks the front end.
 *
 * Conventions: a call returns SM_OK or a negative SM_E* code and sets a per-thread last error
 * text (sm_last_error); a call that makes a handle returns NULL on failure. Every free accepts
 * NULL. A "fill" call writes zero-terminated UTF-8 into buf (cap bytes) and returns the text's
 * full length in bytes, without the terminator: a result of cap or more means the buffer was too
 * small and holds a cut copy. Paths are UTF-8; relative paths inside a tree use '/'. */
#ifndef SPACEMAP_H
#define SPACEMAP_H

#include <stddef.h>
#include <stdint.h>

#ifdef _WIN32
#define SM_API __declspec(dllexport)
#else
#define SM_API __attribute__((visibility("default")))
#endif

#ifdef __cplusplus
extern "C" {
#endif

#define SM_ABI_VERSION 1

enum
{
    SM_OK = 0,
    SM_E_INVALID_ARGUMENT = -1,
    SM_E_BUFFER_TOO_SMALL = -2,
    SM_E_NOT_FOUND = -3,
    SM_E_IO = -4,
    SM_E_CANCELLED = -6,
    SM_E_STATE = -7,
    SM_E_GPU = -9,
    SM_E_UNSUPPORTED = -10,
    SM_E_UNIMPLEMENTED = -11,
};

enum { SM_LOG_DEBUG = 0, SM_LOG_INFO = 1, SM_LOG_WARN = 2, SM_LOG_ERROR = 3 };
enum { SM_UNITS_GB = 0, SM_UNITS_GIB = 1 };
enum { SM_SIZE_ALLOCATED = 0, SM_SIZE_LOGICAL = 1 };
#define SM_NO_CHANGE_BELOW 50000000LL

enum
{
    SM_NODE_DIR = 0x01, SM_NODE_LINK = 0x02, SM_NODE_ERROR = 0x04, SM_NODE_HARD_LINK_DUP = 0x08,
    SM_NODE_EXCLUDED = 0x10, SM_NODE_DUPLICATE_DIR = 0x20, SM_NODE_PARTIAL = 0x40,
};

enum { SM_SCAN_RUNNING = 0, SM_SCAN_DONE = 1, SM_SCAN_CANCELLED = 2, SM_SCAN_FAILED = 3 };
enum { SM_VOLUME_INTERNAL = 0, SM_VOLUME_EXTERNAL = 1, SM_VOLUME_REMOVABLE = 2, SM_VOLUME_NETWORK = 3 };
enum { SM_VERDICT_SAFE = 0, SM_VERDICT_REVIEW = 1, SM_VERDICT_KEEP = 2 };
enum { SM_SURFACE_HEADLESS = 0, SM_SURFACE_HWND = 1, SM_SURFACE_SWAP_CHAIN_PANEL = 2 };
enum { SM_VIEW_BLOCKS = 0, SM_VIEW_RINGS = 1, SM_VIEW_LAYERS = 2, SM_VIEW_RELIEF = 3 };
#define SM_VIEW_REPLAY_DEFAULT (-1)
enum
{
    SM_POINTER_MOVE = 0, SM_POINTER_DOWN = 1, SM_POINTER_UP = 2, SM_POINTER_LEAVE = 3,
    SM_POINTER_WHEEL = 4, SM_POINTER_CANCEL = 5,
};
enum { SM_MOD_SHIFT = 0x1, SM_MOD_CTRL = 0x2, SM_MOD_ALT = 0x4, SM_MOD_META = 0x8 };
enum
{
    SM_KEY_NONE = 0, SM_KEY_LEFT = 1, SM_KEY_RIGHT = 2, SM_KEY_UP = 3, SM_KEY_DOWN = 4,
    SM_KEY_ENTER = 5, SM_KEY_SPACE = 6, SM_KEY_ESCAPE = 7, SM_KEY_BACKSPACE = 8, SM_KEY_HOME = 9,
    SM_KEY_END = 10, SM_KEY_TAB = 11, SM_KEY_PLUS = 12, SM_KEY_MINUS = 13,
    SM_KEY_CONTEXT_MENU = 14, SM_KEY_ROTATE_LEFT = 15, SM_KEY_ROTATE_RIGHT = 16,
};
enum { SM_TARGET_NONE = 0, SM_TARGET_NODE = 1, SM_TARGET_OTHER = 2, SM_TARGET_FREE = 3 };
enum
{
    SM_EVENT_HOVER_CHANGED = 1, SM_EVENT_SELECTION_CHANGED = 2, SM_EVENT_FOCUS_CHANGED = 3,
    SM_EVENT_ACTIVATE = 4, SM_EVENT_CONTEXT_MENU = 5, SM_EVENT_GUIDE_MARKER = 6,
};
#define SM_HEADLINE_MAX_PARTS 4
enum { SM_CLEAR_TRASHED = 0, SM_CLEAR_DELETED = 1, SM_CLEAR_FAILED = 2 };
enum { SM_COMPARE_PREVIOUS = 0, SM_COMPARE_ONE_WEEK_AGO = 1, SM_COMPARE_ASK_EACH_TIME = 2 };

/* Opaque handles. */
typedef struct SmScan SmScan;
typedef struct SmTree SmTree;
typedef struct SmStore SmStore;
typedef struct SmSurvey SmSurvey;
typedef struct SmDiff SmDiff;
typedef struct SmGuide SmGuide;
typedef struct SmMarks SmMarks;
typedef struct SmProtected SmProtected;
typedef struct SmClearing SmClearing;
typedef struct SmView SmView;

/* ---------------------------------------------------------------- structs (Ffi.cs, Sm.cs) */

typedef struct SmInitOptions
{
    uint32_t AbiVersion;
    int32_t LogLevel;
    const char* LogFile;
    uint32_t GfxFlags;
    uint32_t Reserved[8];
} SmInitOptions;

typedef struct SmScanLiveHint
{
    uint32_t StructSize;
    uint32_t Reserved;
    int64_t BigItems;
    int64_t LargestRecent;
    int64_t DirsDone;
    int64_t Allocated;
} SmScanLiveHint;

typedef struct SmTheme
{
    uint32_t Bg, Surface, Raised, Line, Ink, Muted, Accent, AccentInk, Grew, GrewText, Shrank,
        NeutralTile, Sea, SeaLine, HatchGround, Frame, SwitchOff, Danger, VerdictSafeBg,
        VerdictSafeFg, VerdictReviewBg, VerdictReviewFg, VerdictKeepBg, VerdictKeepFg,
        ControlLine, InkSoft, Faint, Hover, GrewInk, ShrankInk, TileLine;
    uint32_t Category[6];
    int32_t IsDark;
    char Id[24];
    char Name[32];
} SmTheme;

typedef struct SmScanStats
{
    double ElapsedS;
    int64_t Files;
    int64_t Dirs;
    int64_t Links;
    int64_t Errors;
    int64_t HardLinkDups;
    int64_t Excluded;
    int64_t DuplicateDirs;
    char Backend[32];
    int32_t HasAllocatedSizes;
    int32_t HasHardLinkDetection;
    int32_t Cancelled;
} SmScanStats;

typedef struct SmVolume
{
    char Path[1024];
    char Label[128];
    int32_t Kind;
    int64_t Capacity;
    int64_t Free;
} SmVolume;

typedef struct SmTarget
{
    int32_t Kind; /* SM_TARGET_* */
    int32_t Node; /* node id when Kind is SM_TARGET_NODE, else -1 */
} SmTarget;

typedef struct SmViewEvent
{
    int32_t Kind; /* SM_EVENT_* */
    SmTarget Target;
    float X; /* DIPs */
    float Y;
} SmViewEvent;

typedef struct SmSurveyMeta
{
    char RootPath[1024];
    char Label[128];
    int64_t ScannedAtUnixMs;
    char Platform[16];
    int64_t Capacity;
    int64_t FreeBytes;
    int64_t TotalAllocated;
    int64_t TotalLogical;
    int64_t FileCount;
    int64_t DirCount;
    int32_t Cancelled;
    int64_t MinBytes;
    int32_t FormatVersion;
} SmSurveyMeta;

typedef struct SmSurveyRef
{
    char File[1024];
    SmSurveyMeta Meta;
} SmSurveyRef;

typedef struct SmScanOptions
{
    int32_t StayOnDevice;
    int32_t UseDefaultExclusions;
    int32_t CountHardLinksOnce;
    int32_t MaxDepth; /* -1: no limit */
    uint32_t ProgressIntervalMs;
    const char** ExcludePaths;
    int32_t ExcludeCount;
} SmScanOptions;

typedef struct SmViewDesc
{
    int32_t SurfaceKind; /* SM_SURFACE_* */
    intptr_t NativeHandle;
    uint32_t WidthPx;
    uint32_t HeightPx;
    float Scale;
    int32_t Vsync;
} SmViewDesc;

typedef struct SmViewOptions
{
    int32_t ShowChanges;
    int32_t ShowLabels;
    int32_t ShowMarkers;
    int32_t Units;
    int32_t Mode; /* SM_SIZE_* */
    float TextScale;
    int32_t Kind; /* SM_VIEW_*; SM_VIEW_RELIEF is the blocks in 3D */
} SmViewOptions;

typedef struct SmScanProgress
{
    int32_t State; /* SM_SCAN_* */
    int64_t Files;
    int64_t Dirs;
    int64_t Links;
    int64_t Errors;
    int64_t Logical;
    int64_t Allocated;
    double ElapsedS;
    char CurrentPath[1024];
} SmScanProgress;

typedef struct SmSurveyRetention
{
    int64_t KeepForMs; /* -1: forever */
    int32_t MaxPerRoot;
    int32_t MinPerRoot;
} SmSurveyRetention;

typedef struct SmViewStatus
{
    int32_t SurfaceOk;
    int32_t DeviceLost;
    int32_t Warp;
    char Renderer[64];
    char Adapter[128];
    char LastError[256];
    uint32_t WidthPx;
    uint32_t HeightPx;
    float Scale;
    double LastFrameMs;
    uint64_t Frames;
    uint64_t SceneRenders;
} SmViewStatus;

/* Pointers into the tree: valid until sm_tree_free. */
typedef struct SmTreeArrays
{
    int32_t Length;
    int64_t* Logical;
    int64_t* Allocated;
    int32_t* Parent;     /* -1 for the root */
    int32_t* ChildStart; /* index into ChildOrder */
    int32_t* ChildCount;
    int32_t* ChildOrder; /* node ids, each node's children biggest (allocated) first */
    uint32_t* FileCount; /* files below a node, the node itself included when it is a file */
    uint32_t* DirCount;  /* folders below a node */
    uint8_t* Flags;      /* SM_NODE_* */
} SmTreeArrays;

typedef struct SmViewTile
{
    SmTarget Target;
    float X, Y, W, H; /* DIPs */
    int32_t Depth;
    int32_t ParentTile; /* index into the same tile array, -1 at the top */
} SmViewTile;

typedef struct SmClearResult
{
    int32_t Outcome; /* SM_CLEAR_* */
    char Message[256];
    char TrashedTo[1024];
} SmClearResult;

/* One folder's change: Path is its root-relative path, Name its own name. */
typedef struct SmDirDelta
{
    char Path[1024];
    char Name[256];
    int64_t Before;
    int64_t After;
    int32_t IsNew;
    int32_t IsGone;
} SmDirDelta;

typedef struct SmHeadline
{
    int64_t SinceUnixMs; /* the baseline's scan time */
    int64_t Total;       /* after less before, in the diff's size basis */
    int32_t Count;       /* parts filled, at most SM_HEADLINE_MAX_PARTS */
    SmDirDelta Parts[SM_HEADLINE_MAX_PARTS];
} SmHeadline;

typedef struct SmDiskSpace
{
    int64_t Total;
    int64_t Free;
    int64_t Available;
    char FsType[32];
    char Label[128];
} SmDiskSpace;

typedef struct SmGuideRuleInfo
{
    char Id[64];
    char Kind[128];
    int32_t Verdict; /* SM_VERDICT_* */
    char How[1024];
    char ActionId[32];
    char ActionLabel[64];
    int32_t Developer;
} SmGuideRuleInfo;

typedef struct SmKeyEvent
{
    int32_t Kind; /* 0: pressed */
    int32_t Key;  /* SM_KEY_* */
    uint32_t Modifiers;
} SmKeyEvent;

typedef struct SmMarkedItem
{
    int32_t Id;
    char Name[256];
    char Path[1024];
    int64_t Bytes;
    int32_t Verdict;
    char Message[256];
} SmMarkedItem;

typedef struct SmPointerEvent
{
    int32_t Kind; /* SM_POINTER_* */
    float X;      /* DIPs */
    float Y;
    int32_t Button; /* 0 left, 1 right, 2 middle */
    uint32_t Modifiers;
    float WheelDx;
    float WheelDy;
    int32_t PointerType;
    int32_t Clicks;
} SmPointerEvent;

/* ---------------------------------------------------------------- runtime */

SM_API int sm_init(const SmInitOptions* options);
SM_API void sm_shutdown(void);
SM_API uint32_t sm_version(void); /* major << 16 | minor << 8 | patch */
SM_API void sm_log(int level, const char* message);
SM_API const char* sm_last_error(void); /* this thread's; "" when none */

/* ---------------------------------------------------------------- formatting (fill calls) */

SM_API int sm_format_size(int64_t bytes, int units, int compact, char* buf, size_t cap);
/* bytes in the unit that scale_of is shown in: "8.4" of "8.4 GB free of 239 GB". */
SM_API int sm_format_size_scaled(int64_t bytes, int64_t scale_of, int units, int flags, char* buf, size_t cap);
SM_API int sm_format_delta(int64_t bytes, int units, int flags, char* buf, size_t cap);
SM_API int sm_format_count(int64_t n, char* buf, size_t cap);
SM_API int sm_format_short_date(int64_t unix_ms, char* buf, size_t cap);
SM_API int sm_format_clock(double seconds, char* buf, size_t cap);

/* ---------------------------------------------------------------- themes, disks */

SM_API int sm_theme_by_id(const char* id, SmTheme* out);
SM_API int sm_disk_space_of(const char* path, SmDiskSpace* out);
/* The volumes of this machine; with out NULL, their count. */
SM_API int sm_volume_list(SmVolume* out, int cap);

/* ---------------------------------------------------------------- scanner */

SM_API SmScan* sm_scan_start(const char* root, const SmScanOptions* options);
SM_API int sm_scan_poll(SmScan* scan, SmScanProgress* out);
SM_API int sm_scan_poll_live(SmScan* scan, SmScanLiveHint* out);
SM_API SmTree* sm_scan_snapshot(SmScan* scan); /* a copy of the tree so far, flagged partial */
SM_API int sm_scan_cancel(SmScan* scan);
SM_API SmTree* sm_scan_take_tree(SmScan* scan, SmScanStats* stats); /* once, after SM_SCAN_DONE */
SM_API int sm_scan_error(SmScan* scan, char* buf, int cap);          /* fill call */
SM_API void sm_scan_free(SmScan* scan);                              /* cancels and joins */

/* ---------------------------------------------------------------- tree */

SM_API int sm_tree_get_arrays(const SmTree* tree, SmTreeArrays* out);
SM_API const char* sm_tree_root_path(const SmTree* tree);
SM_API const char* sm_tree_name(const SmTree* tree, int id);
SM_API int sm_tree_path(const SmTree* tree, int id, char* buf, int cap);          /* fill call */
SM_API int sm_tree_relative_path(const SmTree* tree, int id, char* buf, int cap); /* fill call */
SM_API void sm_tree_free(SmTree* tree);

/* ---------------------------------------------------------------- surveys and their store */

SM_API SmSurvey* sm_survey_from_tree(const SmTree* tree, const SmSurveyMeta* meta);
SM_API SmSurvey* sm_survey_load(const char* file);
SM_API int sm_survey_get_meta(const SmSurvey* survey, SmSurveyMeta* out);
SM_API void sm_survey_free(SmSurvey* survey);

SM_API SmStore* sm_store_open(const char* dir);
SM_API void sm_store_free(SmStore* store);
SM_API int sm_store_stats(SmStore* store, int64_t* count, int64_t* bytes);
SM_API int sm_store_clear(SmStore* store);
/* The surveys of one root path, newest first; with out NULL, their count. */
SM_API int sm_store_list(SmStore* store, const char* root_path, SmSurveyRef* out, int cap);
SM_API int sm_store_save(SmStore* store, const SmSurvey* survey, const SmSurveyRetention* retention, SmSurveyRef* saved);
/* Index into refs (newest first) that compare_with picks; SM_E_UNIMPLEMENTED where none qualifies. */
SM_API int sm_pick_baseline(const SmSurveyRef* refs, int count, int compare_with, int64_t now_ms);

/* ---------------------------------------------------------------- diff */

SM_API SmDiff* sm_diff_compare(const SmSurvey* before, const SmSurvey* after, int64_t threshold, int size_basis);
SM_API void sm_diff_free(SmDiff* diff);
SM_API int sm_diff_headline(const SmDiff* diff, SmHeadline* out);
/* The first-level folders' changes, biggest change first; with out NULL, their count. */
SM_API int sm_diff_deltas(const SmDiff* diff, SmDirDelta* out, int cap);

/* ---------------------------------------------------------------- field guide, protected set, clearing */

SM_API SmGuide* sm_guide_create(const char* platform, const char* home, int include_developer);
SM_API void sm_guide_free(SmGuide* guide);
/* The guide's rules; with out NULL, their count. */
SM_API int sm_guide_rules(const SmGuide* guide, SmGuideRuleInfo* out, int cap);
SM_API SmMarks* sm_guide_annotate(const SmGuide* guide, const SmTree* tree);
/* The marked node ids; with out NULL, their count. */
SM_API int sm_marks_ids(const SmMarks* marks, int* out, int cap);
SM_API int sm_marks_rule_of(const SmMarks* marks, int id, SmGuideRuleInfo* out); /* SM_E_NOT_FOUND: unmarked */
SM_API int sm_marks_count(const SmMarks* marks);
SM_API void sm_marks_free(SmMarks* marks);

SM_API SmProtected* sm_protected_create(const char* platform, const char* home);
SM_API void sm_protected_free(SmProtected* set);

SM_API SmClearing* sm_clearing_create(const SmTree* tree, const SmMarks* marks, const SmProtected* set, int partial);
SM_API void sm_clearing_free(SmClearing* clearing);
/* 1: the node may be marked, 2: it is marked and may be unmarked, 0: neither. */
SM_API int sm_clearing_target(const SmClearing* clearing, int id);
SM_API int sm_clearing_mark(SmClearing* clearing, int id); /* refused: SM_E_STATE, the reason in sm_last_error */
SM_API int sm_clearing_unmark(SmClearing* clearing, int id);
/* The marked items, in marking order; with out NULL, their count. */
SM_API int sm_clearing_marked(const SmClearing* clearing, SmMarkedItem* out, int cap);
SM_API int64_t sm_clearing_marked_bytes(const SmClearing* clearing);

/* One result per path, in order; the count cleared, negative when the whole call is refused. */
SM_API int sm_trash_paths(const char** paths, int count, SmClearResult* results);
SM_API int sm_delete_paths(const char** paths, int count, SmClearResult* results);
SM_API int sm_trash_available(void); /* 1 when a trash exists here */

/* ---------------------------------------------------------------- the map view (the renderer) */

SM_API int sm_view_three_d_available(void);
SM_API SmView* sm_view_create(const SmViewDesc* desc);
SM_API void sm_view_free(SmView* view);
SM_API int sm_view_resize(SmView* view, uint32_t width_px, uint32_t height_px, float scale);
SM_API int sm_view_set_tree(SmView* view, const SmTree* tree); /* NULL: nothing shown */
SM_API int sm_view_set_diff(SmView* view, const SmDiff* diff);
SM_API int sm_view_set_marks(SmView* view, const SmMarks* marks);
SM_API int sm_view_set_theme(SmView* view, const SmTheme* theme);
SM_API int sm_view_set_options(SmView* view, const SmViewOptions* options);
SM_API int sm_view_zoom_to(SmView* view, int node);
SM_API int sm_view_zoom_out(SmView* view);
SM_API int sm_view_zoom_root(const SmView* view); /* the node the view shows the inside of */
SM_API int sm_view_pointer(SmView* view, const SmPointerEvent* event);
/* 1 when the view took the key (it changed something or raised an event), 0 when it did not. */
SM_API int sm_view_key(SmView* view, const SmKeyEvent* event);
/* The next event the input raised: 1 with out filled, 0 when there is none. */
SM_API int sm_view_next_event(SmView* view, SmViewEvent* out);
/* The shown tiles; with out NULL, their count. */
SM_API int sm_view_tiles(const SmView* view, SmViewTile* out, int cap);
SM_API int sm_view_settle(SmView* view);
SM_API int sm_view_replay(SmView* view, int span_ms); /* SM_E_STATE with nothing to replay */
SM_API int sm_view_status(const SmView* view, SmViewStatus* out);
SM_API int sm_view_screenshot(SmView* view, const char* png_path);

#ifdef __cplusplus
}
#endif

#endif
