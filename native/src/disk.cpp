// Disk space and the volume list (ScanSession, Outcome, the Start page): GetDiskFreeSpaceEx and
// GetVolumeInformation on Windows; statvfs and /proc/self/mounts elsewhere.
#include "internal.h"

#include <cstring>
#include <filesystem>

#ifdef _WIN32
#include <windows.h>
#else
#include <cerrno>
#include <fstream>
#include <sstream>
#include <sys/statvfs.h>
#endif

namespace fs = std::filesystem;

namespace
{
struct Space
{
    int64_t total = 0, free = 0, available = 0;
    std::string fsType, label;
};

#ifdef _WIN32
// The space, file system and label of the volume holding path.
int spaceOf(const std::string& path, Space& out)
{
    std::wstring w = sm_wide(path);
    wchar_t volume[MAX_PATH + 1], label[MAX_PATH + 1] = L"", fsName[MAX_PATH + 1] = L"";
    ULARGE_INTEGER available, total, free;
    if (GetFileAttributesW(w.c_str()) == INVALID_FILE_ATTRIBUTES ||
        !GetVolumePathNameW(w.c_str(), volume, MAX_PATH + 1) ||
        !GetDiskFreeSpaceExW(volume, &available, &total, &free))
    {
        DWORD code = GetLastError();
        bool missing = code == ERROR_FILE_NOT_FOUND || code == ERROR_PATH_NOT_FOUND;
        return sm_fail(missing ? SM_E_NOT_FOUND : SM_E_IO, path + ": " + sm_win_error(code));
    }
    // A drive with no label, or one that refuses the question, keeps the space it gave.
    GetVolumeInformationW(volume, label, MAX_PATH + 1, nullptr, nullptr, nullptr, fsName, MAX_PATH + 1);
    out.total = (int64_t)total.QuadPart;
    out.free = (int64_t)free.QuadPart;
    out.available = (int64_t)available.QuadPart;
    out.fsType = sm_utf8(fsName);
    out.label = sm_utf8(label);
    return SM_OK;
}
#else
struct Mount
{
    std::string device, dir, type;
};

// /proc/self/mounts writes a space, tab, newline or backslash in a name as \ and three octal digits.
std::string unescape(const std::string& text)
{
    std::string out;
    for (size_t i = 0; i < text.size(); i++)
    {
        if (text[i] == '\\' && i + 3 < text.size())
        {
            out += (char)std::stoi(text.substr(i + 1, 3), nullptr, 8);
            i += 3;
        }
        else out += text[i];
    }
    return out;
}

std::vector<Mount> mounts()
{
    std::vector<Mount> list;
    std::ifstream in("/proc/self/mounts");
    std::string line;
    while (std::getline(in, line))
    {
        std::istringstream fields(line);
        Mount m;
        if (fields >> m.device >> m.dir >> m.type) list.push_back({unescape(m.device), unescape(m.dir), m.type});
    }
    return list;
}

bool isNetwork(const std::string& type)
{
    return type == "nfs" || type == "nfs4" || type == "cifs" || type == "smb3" || type == "smbfs";
}

// The name /dev/disk/by-label gives the device, its \xNN escapes decoded; "" when it has none.
std::string labelOf(const std::string& device)
{
    std::error_code ec;
    fs::path target = fs::canonical(device, ec);
    if (ec) return "";
    for (const auto& entry : fs::directory_iterator("/dev/disk/by-label", ec))
    {
        if (fs::canonical(entry.path(), ec) != target) continue;
        std::string name = entry.path().filename().string(), out;
        for (size_t i = 0; i < name.size(); i++)
        {
            if (name.compare(i, 2, "\\x") == 0 && i + 4 <= name.size())
            {
                out += (char)std::stoi(name.substr(i + 2, 2), nullptr, 16);
                i += 3;
            }
            else out += name[i];
        }
        return out;
    }
    return "";
}

int statOf(const std::string& path, Space& out)
{
    struct statvfs s;
    if (statvfs(path.c_str(), &s) != 0)
        return sm_fail(errno == ENOENT ? SM_E_NOT_FOUND : SM_E_IO, path + ": " + strerror(errno));
    out.total = (int64_t)s.f_blocks * (int64_t)s.f_frsize;
    out.free = (int64_t)s.f_bfree * (int64_t)s.f_frsize;
    out.available = (int64_t)s.f_bavail * (int64_t)s.f_frsize;
    return SM_OK;
}

// The space of path, and the file system and label of the mount holding it (the longest mount
// point that does, the last mounted on a tie).
int spaceOf(const std::string& path, Space& out)
{
    int rc = statOf(path, out);
    if (rc != SM_OK) return rc;
    std::error_code ec;
    std::string full = fs::canonical(path, ec).string();
    const Mount* best = nullptr;
    std::vector<Mount> list = mounts();
    for (const Mount& m : list)
    {
        bool holds = m.dir == "/" || full == m.dir || full.compare(0, m.dir.size() + 1, m.dir + "/") == 0;
        if (holds && (best == nullptr || m.dir.size() >= best->dir.size())) best = &m;
    }
    if (best != nullptr)
    {
        out.fsType = best->type;
        out.label = labelOf(best->device);
    }
    return SM_OK;
}
#endif

// One SmVolume row; an unnamed volume is titled by its path, as the Start page shows the label.
SmVolume row(const std::string& path, const Space& space, int kind)
{
    SmVolume v = {};
    sm_copy(v.Path, sizeof v.Path, path);
    sm_copy(v.Label, sizeof v.Label, space.label.empty() ? path : space.label);
    v.Kind = kind;
    v.Capacity = space.total;
    v.Free = space.available;
    return v;
}
}

extern "C" {

SM_API int sm_disk_space_of(const char* path, SmDiskSpace* out)
{
    if (path == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_disk_space_of: no path or no result");
    Space space;
    int rc = spaceOf(path, space);
    if (rc != SM_OK) return rc;
    SmDiskSpace d = {};
    d.Total = space.total;
    d.Free = space.free;
    d.Available = space.available;
    sm_copy(d.FsType, sizeof d.FsType, space.fsType);
    sm_copy(d.Label, sizeof d.Label, space.label);
    *out = d;
    return SM_OK;
}

SM_API int sm_volume_list(SmVolume* out, int cap)
{
    std::vector<SmVolume> rows;
#ifdef _WIN32
    wchar_t drives[512];
    DWORD n = GetLogicalDriveStringsW(512, drives);
    for (const wchar_t* d = drives; n > 0 && *d != 0; d += wcslen(d) + 1)
    {
        UINT type = GetDriveTypeW(d);
        int kind = type == DRIVE_FIXED || type == DRIVE_RAMDISK ? SM_VOLUME_INTERNAL
            : type == DRIVE_REMOVABLE || type == DRIVE_CDROM ? SM_VOLUME_REMOVABLE
            : type == DRIVE_REMOTE ? SM_VOLUME_NETWORK : -1;
        Space space;
        // An empty card reader or disc drive has no space to show: it is left out.
        if (kind >= 0 && spaceOf(sm_utf8(d), space) == SM_OK) rows.push_back(row(sm_utf8(d), space, kind));
    }
#else
    // Real file systems only: those on a /dev device (loop devices are mounted images such as
    // snaps) and network shares. A device mounted in several places is listed once, at its
    // shortest mount point; a file bind-mounted from it (containers) is no volume.
    std::vector<Mount> list = mounts();
    std::vector<std::string> devices;
    for (const Mount& m : list)
    {
        bool network = isNetwork(m.type);
        if (!network && (m.device.compare(0, 5, "/dev/") != 0 || m.device.compare(0, 9, "/dev/loop") == 0)) continue;
        std::error_code ec;
        if (!fs::is_directory(m.dir, ec)) continue;
        Space space;
        if (spaceOf(m.dir, space) != SM_OK) continue;
        // Removable media are mounted by the desktop under /media or /run/media.
        int kind = network ? SM_VOLUME_NETWORK
            : m.dir.compare(0, 7, "/media/") == 0 || m.dir.compare(0, 11, "/run/media/") == 0 ? SM_VOLUME_REMOVABLE
            : SM_VOLUME_INTERNAL;
        size_t i = 0;
        while (i < devices.size() && devices[i] != m.device) i++;
        if (i == devices.size()) { devices.push_back(m.device); rows.push_back(row(m.dir, space, kind)); }
        else if (m.dir.size() < strlen(rows[i].Path)) rows[i] = row(m.dir, space, kind);
    }
#endif
    if (out == nullptr) return (int)rows.size();
    int count = (int)rows.size() < cap ? (int)rows.size() : cap;
    for (int i = 0; i < count; i++) out[i] = rows[i];
    return count;
}

}
