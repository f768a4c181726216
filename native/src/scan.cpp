// The scanner: a worker thread walks a folder into an SmTree that poll, snapshot and take-tree
// read under one lock. Nodes are appended parent first, so a parent's id is below its children's.
#include "internal.h"

#include <algorithm>
#include <atomic>
#include <chrono>
#include <cstring>
#include <filesystem>
#include <mutex>
#include <set>
#include <system_error>
#include <thread>

#ifdef _WIN32
#include <windows.h>
#else
#include <cerrno>
#include <dirent.h>
#include <fcntl.h>
#include <sys/stat.h>
#endif

namespace
{
using Clock = std::chrono::steady_clock;

// A file this big arriving is worth a fresh live map (SmScanLiveHint.BigItems).
const int64_t bigItemBytes = 100000000;

// One entry of a folder, as the platform lists it.
struct Entry
{
    std::string name;
    int64_t logical = 0, allocated = 0;
    uint8_t flags = 0;              // SM_NODE_DIR, SM_NODE_LINK or SM_NODE_ERROR
    uint64_t device = 0, inode = 0; // 0 where the listing gives none
    bool shared = false;            // a file with more than one hard link
};

#ifdef _WIN32
const char* const backend = "win32";
const int hardLinkDetection = 0; // a file's link count costs an open per file here
// The volume's own folder, directly under a drive root.
const char* const systemFolders[] = {"System Volume Information"};

// Junctions, symbolic links and folders mounting another volume are links and never walked, so a
// walk cannot leave its volume and the entries carry no device. Other reparse points (cloud files,
// deduplicated or compressed ones) are plain files and folders.
uint64_t deviceOf(const std::string&)
{
    return 0;
}

bool listDir(const std::string& path, std::vector<Entry>& out, std::string& error)
{
    std::string dir = path;
    std::replace(dir.begin(), dir.end(), '/', '\\');
    if (dir.back() != '\\') dir += '\\';
    // Deep folders pass MAX_PATH; only the \\?\ form of a drive path opens them.
    if (dir.size() > 2 && dir[1] == ':') dir = "\\\\?\\" + dir;
    // The folder's own handle lists every entry with its attributes and both sizes, without
    // opening the entries.
    HANDLE h = CreateFileW(sm_wide(dir).c_str(), FILE_LIST_DIRECTORY, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
        nullptr, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, nullptr);
    if (h == INVALID_HANDLE_VALUE) { error = sm_win_error(GetLastError()); return false; }
    std::vector<LONGLONG> buffer(8192); // 64 KiB, 8-byte aligned, a batch of entries a call
    while (GetFileInformationByHandleEx(h, FileIdBothDirectoryInfo, buffer.data(), (DWORD)(buffer.size() * sizeof(LONGLONG))))
    {
        for (char* at = (char*)buffer.data();;)
        {
            auto* found = (FILE_ID_BOTH_DIR_INFO*)at;
            std::wstring name(found->FileName, found->FileNameLength / sizeof(WCHAR));
            if (name != L"." && name != L"..")
            {
                Entry e;
                e.name = sm_utf8(name.c_str());
                DWORD attributes = found->FileAttributes;
                // For a reparse point, EaSize holds its tag.
                bool link = attributes & FILE_ATTRIBUTE_REPARSE_POINT
                    && (found->EaSize == IO_REPARSE_TAG_SYMLINK || found->EaSize == IO_REPARSE_TAG_MOUNT_POINT);
                e.flags = link ? SM_NODE_LINK : attributes & FILE_ATTRIBUTE_DIRECTORY ? SM_NODE_DIR : 0;
                // A file's size and its size on disk (clusters, after compression and sparse
                // ranges); a link takes none.
                if (e.flags == 0)
                {
                    e.logical = found->EndOfFile.QuadPart;
                    e.allocated = found->AllocationSize.QuadPart;
                }
                out.push_back(std::move(e));
            }
            if (found->NextEntryOffset == 0) break;
            at += found->NextEntryOffset;
        }
    }
    DWORD last = GetLastError();
    CloseHandle(h);
    // The listing ends with ERROR_NO_MORE_FILES; an empty one (a drive root has no "." or "..")
    // may end at once with ERROR_FILE_NOT_FOUND.
    if (last != ERROR_NO_MORE_FILES && last != ERROR_FILE_NOT_FOUND) { error = sm_win_error(last); return false; }
    return true;
}
#else
const char* const backend = "posix";
const int hardLinkDetection = 1;
// The kernel's own file systems, directly under "/".
const char* const systemFolders[] = {"proc", "sys", "dev"};

uint64_t deviceOf(const std::string& path)
{
    struct stat st;
    return stat(path.c_str(), &st) == 0 ? (uint64_t)st.st_dev : 0;
}

bool listDir(const std::string& path, std::vector<Entry>& out, std::string& error)
{
    DIR* dir = opendir(path.c_str());
    if (dir == nullptr) { error = std::generic_category().message(errno); return false; }
    while (dirent* d = readdir(dir))
    {
        if (strcmp(d->d_name, ".") == 0 || strcmp(d->d_name, "..") == 0) continue;
        Entry e;
        e.name = d->d_name;
        struct stat st;
        if (fstatat(dirfd(dir), d->d_name, &st, AT_SYMLINK_NOFOLLOW) != 0) e.flags = SM_NODE_ERROR;
        else
        {
            e.flags = S_ISLNK(st.st_mode) ? SM_NODE_LINK : S_ISDIR(st.st_mode) ? SM_NODE_DIR : 0;
            if (e.flags != SM_NODE_DIR) { e.logical = st.st_size; e.allocated = (int64_t)st.st_blocks * 512; }
            e.device = st.st_dev;
            e.inode = st.st_ino;
            e.shared = e.flags == 0 && st.st_nlink > 1;
        }
        out.push_back(std::move(e));
    }
    closedir(dir);
    return true;
}
#endif

// A path as exclusions compare it: '\\' and '/' alike, no trailing separator, and on Windows
// without case.
std::string plain(std::string path)
{
    std::replace(path.begin(), path.end(), '\\', '/');
    while (path.size() > 1 && path.back() == '/') path.pop_back();
#ifdef _WIN32
    for (char& c : path) if (c >= 'A' && c <= 'Z') c = (char)(c - 'A' + 'a');
#endif
    return path;
}

double secondsSince(Clock::time_point start)
{
    return std::chrono::duration<double>(Clock::now() - start).count();
}

// Sums sizes and counts up the tree, lays out each node's children biggest first and adds mark
// to every node's flags. The tree holds own sizes and flags on the way in.
void finish(SmTree& t, uint8_t mark)
{
    size_t n = t.names.size();
    t.fileCount.assign(n, 0);
    t.dirCount.assign(n, 0);
    t.childCount.assign(n, 0);
    t.childStart.assign(n, 0);
    for (size_t id = 0; id < n; id++)
    {
        t.flags[id] |= mark;
        if (!(t.flags[id] & (SM_NODE_DIR | SM_NODE_LINK | SM_NODE_ERROR))) t.fileCount[id] = 1;
    }
    for (size_t id = n - 1; id > 0; id--)
    {
        int p = t.parent[id];
        t.logical[p] += t.logical[id];
        t.allocated[p] += t.allocated[id];
        t.fileCount[p] += t.fileCount[id];
        t.dirCount[p] += t.dirCount[id] + (t.flags[id] & SM_NODE_DIR ? 1 : 0);
        t.childCount[p]++;
    }
    for (size_t id = 1; id < n; id++) t.childStart[id] = t.childStart[id - 1] + t.childCount[id - 1];
    t.childOrder.assign(n - 1, 0);
    std::vector<int32_t> next(t.childStart);
    for (size_t id = 1; id < n; id++) t.childOrder[next[t.parent[id]]++] = (int32_t)id;
    auto bigger = [&t](int32_t a, int32_t b) { return t.allocated[a] != t.allocated[b] ? t.allocated[a] > t.allocated[b] : a < b; };
    for (size_t id = 0; id < n; id++)
    {
        auto first = t.childOrder.begin() + t.childStart[id];
        std::sort(first, first + t.childCount[id], bigger);
    }
}
}

struct SmScan
{
    std::mutex lock;
    std::thread worker;
    std::atomic<bool> cancel{false};
    SmScanOptions options{};
    std::vector<std::string> excludes; // plain()
    Clock::time_point started;

    // Below, under lock: the nodes so far (names, parent, own sizes, flags) and the progress.
    SmTree tree;
    int state = SM_SCAN_RUNNING;
    bool taken = false;
    double elapsed = 0; // once the walk ended
    std::string error, current;
    SmScanStats stats{}; // the counts
    int64_t logical = 0, allocated = 0, bigItems = 0, largestRecent = 0, dirsDone = 0;
};

namespace
{
struct Dir
{
    int id;
    std::string path;
    int depth;
};

void add(SmScan* s, int parent, const std::string& name, int64_t logical, int64_t allocated, uint8_t flags)
{
    s->tree.names.push_back(name);
    s->tree.parent.push_back(parent);
    s->tree.logical.push_back(logical);
    s->tree.allocated.push_back(allocated);
    s->tree.flags.push_back(flags);
}

void walk(SmScan* s)
{
    const SmScanOptions& o = s->options;
    const std::string& root = s->tree.root;
    uint64_t rootDevice = deviceOf(root);
    bool fileSystemRoot = root == "/" || (root.size() == 3 && root[1] == ':');
    std::set<std::pair<uint64_t, uint64_t>> seen;
    std::vector<Dir> todo{{0, root, 0}};
    Clock::time_point shown{};
    while (!todo.empty() && !s->cancel)
    {
        Dir d = std::move(todo.back());
        todo.pop_back();
        std::vector<Entry> entries;
        std::string error;
        bool read = listDir(d.path, entries, error);
        // A drive root keeps the separator it was given: "C:/" as well as "C:\".
        std::string prefix = d.path.back() == '/' || d.path.back() == '\\' ? d.path : d.path + sm_separator;
        bool open = o.MaxDepth < 0 || d.depth + 1 < o.MaxDepth;

        std::lock_guard<std::mutex> hold(s->lock);
        if (!read && d.id == 0)
        {
            s->error = "cannot read " + root + ": " + error;
            s->state = SM_SCAN_FAILED;
            s->elapsed = secondsSince(s->started);
            return;
        }
        if (!read) { s->tree.flags[d.id] |= SM_NODE_ERROR; s->stats.Errors++; }
        for (Entry& e : entries)
        {
            int id = (int)s->tree.names.size();
            bool again = o.CountHardLinksOnce && e.inode != 0 && (e.shared || e.flags == SM_NODE_DIR)
                && !seen.insert({e.device, e.inode}).second;
            if (e.flags == SM_NODE_DIR)
            {
                std::string path = prefix + e.name;
                bool system = o.UseDefaultExclusions && fileSystemRoot && d.id == 0
                    && std::any_of(std::begin(systemFolders), std::end(systemFolders), [&](const char* f) { return e.name == f; });
                s->stats.Dirs++;
                if (system || (o.StayOnDevice && e.device != rootDevice)
                    || std::find(s->excludes.begin(), s->excludes.end(), plain(path)) != s->excludes.end())
                {
                    e.flags |= SM_NODE_EXCLUDED;
                    s->stats.Excluded++;
                }
                else if (again) { e.flags |= SM_NODE_DUPLICATE_DIR; s->stats.DuplicateDirs++; }
                else if (open) todo.push_back({id, path, d.depth + 1});
            }
            else if (e.flags == SM_NODE_LINK) s->stats.Links++;
            else if (e.flags == SM_NODE_ERROR) s->stats.Errors++;
            else
            {
                s->stats.Files++;
                // A second link to a file seen before adds no bytes.
                if (again) { e.flags |= SM_NODE_HARD_LINK_DUP; e.logical = e.allocated = 0; s->stats.HardLinkDups++; }
                if (e.logical >= bigItemBytes) s->bigItems++;
                s->largestRecent = std::max(s->largestRecent, e.allocated);
            }
            s->logical += e.logical;
            s->allocated += e.allocated;
            add(s, d.id, e.name, e.logical, e.allocated, e.flags);
        }
        s->dirsDone++;
        if (Clock::now() - shown >= std::chrono::milliseconds(o.ProgressIntervalMs))
        {
            s->current = d.path;
            shown = Clock::now();
        }
    }
    std::lock_guard<std::mutex> hold(s->lock);
    s->state = s->cancel ? SM_SCAN_CANCELLED : SM_SCAN_DONE;
    s->elapsed = secondsSince(s->started);
}
}

extern "C" {

SM_API SmScan* sm_scan_start(const char* root, const SmScanOptions* options)
{
    if (root == nullptr || options == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_start: no root or options"); return nullptr; }
    std::error_code ec;
    auto status = std::filesystem::status(std::filesystem::u8path(root), ec);
    if (!std::filesystem::exists(status)) { sm_fail(SM_E_NOT_FOUND, std::string("no such folder: ") + root); return nullptr; }
    if (!std::filesystem::is_directory(status)) { sm_fail(SM_E_INVALID_ARGUMENT, std::string("not a folder: ") + root); return nullptr; }

    SmScan* s = new SmScan;
    std::string path = root;
    while (path.size() > 1 && (path.back() == '/' || path.back() == '\\') && !(path.size() == 3 && path[1] == ':'))
        path.pop_back();
    s->tree.root = path;
    add(s, -1, path, 0, 0, SM_NODE_DIR);
    s->options = *options;
    for (int i = 0; i < options->ExcludeCount; i++)
        if (options->ExcludePaths[i] != nullptr) s->excludes.push_back(plain(options->ExcludePaths[i]));
    s->started = Clock::now();
    s->worker = std::thread(walk, s);
    return s;
}

SM_API int sm_scan_poll(SmScan* scan, SmScanProgress* out)
{
    if (scan == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_poll: no scan");
    std::lock_guard<std::mutex> hold(scan->lock);
    out->State = scan->state;
    out->Files = scan->stats.Files;
    out->Dirs = scan->stats.Dirs;
    out->Links = scan->stats.Links;
    out->Errors = scan->stats.Errors;
    out->Logical = scan->logical;
    out->Allocated = scan->allocated;
    out->ElapsedS = scan->state == SM_SCAN_RUNNING ? secondsSince(scan->started) : scan->elapsed;
    sm_copy(out->CurrentPath, sizeof out->CurrentPath, scan->current);
    return SM_OK;
}

SM_API int sm_scan_poll_live(SmScan* scan, SmScanLiveHint* out)
{
    if (scan == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_poll_live: no scan");
    std::lock_guard<std::mutex> hold(scan->lock);
    out->BigItems = scan->bigItems;
    out->LargestRecent = scan->largestRecent; // since the last call
    out->DirsDone = scan->dirsDone;
    out->Allocated = scan->allocated;
    scan->largestRecent = 0;
    return SM_OK;
}

SM_API SmTree* sm_scan_snapshot(SmScan* scan)
{
    if (scan == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_snapshot: no scan"); return nullptr; }
    SmTree* t = new SmTree;
    {
        std::lock_guard<std::mutex> hold(scan->lock);
        if (scan->taken)
        {
            delete t;
            sm_fail(SM_E_STATE, "sm_scan_snapshot: the tree was taken");
            return nullptr;
        }
        t->root = scan->tree.root;
        t->names = scan->tree.names;
        t->parent = scan->tree.parent;
        t->logical = scan->tree.logical;
        t->allocated = scan->tree.allocated;
        t->flags = scan->tree.flags;
    }
    finish(*t, SM_NODE_PARTIAL);
    return t;
}

SM_API int sm_scan_cancel(SmScan* scan)
{
    if (scan == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_cancel: no scan");
    scan->cancel = true;
    return SM_OK;
}

SM_API SmTree* sm_scan_take_tree(SmScan* scan, SmScanStats* stats)
{
    if (scan == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_take_tree: no scan"); return nullptr; }
    SmTree* t;
    {
        std::lock_guard<std::mutex> hold(scan->lock);
        if (scan->taken || (scan->state != SM_SCAN_DONE && scan->state != SM_SCAN_CANCELLED))
        {
            sm_fail(SM_E_STATE, scan->taken ? "sm_scan_take_tree: already taken" : "sm_scan_take_tree: the scan has not ended");
            return nullptr;
        }
        // The walk has ended, so the tree is moved out rather than copied.
        scan->taken = true;
        t = new SmTree(std::move(scan->tree));
        if (stats != nullptr)
        {
            *stats = scan->stats;
            stats->ElapsedS = scan->elapsed;
            sm_copy(stats->Backend, sizeof stats->Backend, backend);
            stats->HasAllocatedSizes = 1;
            stats->HasHardLinkDetection = hardLinkDetection;
            stats->Cancelled = scan->state == SM_SCAN_CANCELLED;
        }
    }
    finish(*t, 0);
    return t;
}

SM_API int sm_scan_error(SmScan* scan, char* buf, int cap)
{
    if (scan == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_scan_error: no scan");
    std::lock_guard<std::mutex> hold(scan->lock);
    return sm_fill(buf, cap > 0 ? cap : 0, scan->error);
}

SM_API void sm_scan_free(SmScan* scan)
{
    if (scan == nullptr) return;
    scan->cancel = true;
    if (scan->worker.joinable()) scan->worker.join();
    delete scan;
}

}
