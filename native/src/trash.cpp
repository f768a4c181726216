// Clearing paths: to the Recycle Bin on Windows, to the freedesktop trash elsewhere, or for good.
#include "internal.h"

#include <algorithm>
#include <cctype>
#include <cerrno>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <filesystem>

#ifdef _WIN32
#include <windows.h>
#include <shellapi.h>
#else
#include <fcntl.h>
#include <unistd.h>
#endif

namespace fs = std::filesystem;

namespace
{
// Clears each path with clear (which returns "" or why it failed); a missing path fails on its
// own row. Only an unusable list refuses the whole call.
template <class Clear>
int each(const char** paths, int count, SmClearResult* results, Clear clear)
{
    if (count < 0 || (count > 0 && (paths == nullptr || results == nullptr)))
        return sm_fail(SM_E_INVALID_ARGUMENT, "no list of paths to clear");
    int cleared = 0;
    for (int i = 0; i < count; i++)
    {
        SmClearResult& r = results[i];
        r = SmClearResult{};
        std::error_code ec;
        std::string why = paths[i] == nullptr ? "No path given"
            : !fs::exists(fs::symlink_status(fs::u8path(paths[i]), ec)) ? std::string("No such file or folder: ") + paths[i]
            : clear(paths[i], r);
        if (why.empty()) cleared++;
        else { r.Outcome = SM_CLEAR_FAILED; sm_copy(r.Message, sizeof r.Message, why); }
    }
    return cleared;
}

#ifdef _WIN32
// Through the shell, to the Recycle Bin (undo) or for good: it deletes read-only files too.
std::string shellDelete(const char* path, SmClearResult& r, bool undo)
{
    // SHFileOperationW takes a list of paths, each NUL-terminated, the list ended by another NUL.
    std::wstring from = sm_wide(path) + L'\0';
    std::replace(from.begin(), from.end(), L'/', L'\\');
    SHFILEOPSTRUCTW op{};
    op.wFunc = FO_DELETE;
    op.pFrom = from.c_str();
    // What the bin cannot take (USB sticks, shares, items too big) is asked about, not deleted for
    // good; a no aborts it.
    op.fFlags = (undo ? FOF_ALLOWUNDO | FOF_WANTNUKEWARNING : 0) | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT;
    int rc = SHFileOperationW(&op);
    if (rc != 0 || op.fAnyOperationsAborted)
        return (undo ? "The Recycle Bin refused it (error " : "Cannot delete it (error ") + std::to_string(rc) + ")";
    r.Outcome = undo ? SM_CLEAR_TRASHED : SM_CLEAR_DELETED;
    if (undo) sm_copy(r.TrashedTo, sizeof r.TrashedTo, "Recycle Bin");
    return "";
}

std::string trash(const char* path, SmClearResult& r)
{
    return shellDelete(path, r, true);
}
#else
fs::path trashDir()
{
    const char* data = getenv("XDG_DATA_HOME");
    if (data != nullptr && data[0] != 0) return fs::path(data) / "Trash";
    const char* home = getenv("HOME");
    return home != nullptr && home[0] != 0 ? fs::path(home) / ".local/share/Trash" : fs::path();
}

bool makeTrash(const fs::path& dir)
{
    std::error_code ec;
    return !dir.empty() && (fs::create_directories(dir / "files", ec), !ec) && (fs::create_directories(dir / "info", ec), !ec);
}

// The .trashinfo Path=: percent-encoded but for the unreserved characters and '/'.
std::string encoded(const std::string& path)
{
    std::string out;
    char hex[4];
    for (unsigned char c : path)
        if (isalnum(c) || strchr("/-._~", c) != nullptr) out += (char)c;
        else { snprintf(hex, sizeof hex, "%%%02X", c); out += hex; }
    return out;
}

std::string trash(const char* path, SmClearResult& r)
{
    fs::path dir = trashDir();
    if (!makeTrash(dir)) return "There is no trash folder here";
    std::error_code ec;
    fs::path from = fs::absolute(path, ec);
    std::string name = from.filename().string();
    if (name.empty()) return std::string("Cannot move ") + path + " to the trash";
    // The info file is made first and exclusively, so that it claims the name.
    for (int n = 1;; n++)
    {
        std::string unique = n == 1 ? name : name + "." + std::to_string(n);
        fs::path to = dir / "files" / unique, info = dir / "info" / (unique + ".trashinfo");
        if (fs::exists(fs::symlink_status(to, ec))) continue;
        int fd = open(info.c_str(), O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno == EEXIST) continue;
        if (fd < 0) return std::string("Cannot write to the trash: ") + strerror(errno);
        char date[32];
        struct tm local = sm_local_time(time(nullptr));
        strftime(date, sizeof date, "%Y-%m-%dT%H:%M:%S", &local);
        std::string text = "[Trash Info]\nPath=" + encoded(from.string()) + "\nDeletionDate=" + date + "\n";
        bool written = write(fd, text.data(), text.size()) == (ssize_t)text.size();
        close(fd);
        if (!written || rename(from.c_str(), to.c_str()) != 0)
        {
            std::string why = strerror(errno);
            unlink(info.c_str());
            return "Cannot move it to the trash: " + why;
        }
        r.Outcome = SM_CLEAR_TRASHED;
        sm_copy(r.TrashedTo, sizeof r.TrashedTo, to.string());
        return "";
    }
}
#endif
}

extern "C" {

SM_API int sm_trash_paths(const char** paths, int count, SmClearResult* results)
{
    return each(paths, count, results, trash);
}

SM_API int sm_delete_paths(const char** paths, int count, SmClearResult* results)
{
    return each(paths, count, results, [](const char* path, SmClearResult& r) {
#ifdef _WIN32
        return shellDelete(path, r, false);
#else
        std::error_code ec;
        fs::remove_all(fs::u8path(path), ec);
        if (ec) return "Cannot delete it: " + ec.message();
        r.Outcome = SM_CLEAR_DELETED;
        return std::string();
#endif
    });
}

SM_API int sm_trash_available(void)
{
#ifdef _WIN32
    return 1;
#else
    return makeTrash(trashDir()) ? 1 : 0;
#endif
}

}
