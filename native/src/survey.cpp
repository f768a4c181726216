// Surveys and their store. A survey sums a tree up by root-relative path in a small text file; the
// store is a folder of them, named survey-<root hash>-<scan time>: listing one root opens only that
// root's files, and the name ends in the stem a script gives compare-at.
#include "survey.h"

#include <algorithm>
#include <chrono>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <memory>

namespace fs = std::filesystem;

struct SmStore
{
    fs::path dir;
};

namespace
{
const std::string magic = "SpaceMap survey ";

// The meta's fields by the names the file gives them.
struct Text { const char* key; char* buf; size_t cap; };
struct Number { const char* key; int64_t* value; };

std::vector<Text> textsOf(SmSurveyMeta& m)
{
    return {{"root", m.RootPath, sizeof m.RootPath}, {"label", m.Label, sizeof m.Label},
        {"platform", m.Platform, sizeof m.Platform}};
}

std::vector<Number> numbersOf(SmSurveyMeta& m)
{
    return {{"scanned", &m.ScannedAtUnixMs}, {"capacity", &m.Capacity}, {"free", &m.FreeBytes},
        {"allocated", &m.TotalAllocated}, {"logical", &m.TotalLogical}, {"files", &m.FileCount},
        {"dirs", &m.DirCount}, {"minbytes", &m.MinBytes}};
}

// A path may hold any byte but NUL: '\\' and newline are escaped so that each stays on its line.
std::string escape(const std::string& s)
{
    std::string out;
    for (char c : s)
    {
        if (c == '\\') out += "\\\\";
        else if (c == '\n') out += "\\n";
        else out += c;
    }
    return out;
}

std::string unescape(const char* s)
{
    std::string out;
    for (; *s != 0; s++)
    {
        if (*s == '\\' && s[1] != 0) { s++; out += *s == 'n' ? '\n' : *s; }
        else out += *s;
    }
    return out;
}

// Root paths compare as AppSettings.SamePath does: on Windows with ASCII case folded.
std::string keyOf(const std::string& root)
{
    std::string key = root;
#ifdef _WIN32
    for (char& c : key) if (c >= 'A' && c <= 'Z') c += 'a' - 'A';
#endif
    return key;
}

std::string prefixOf(const std::string& root)
{
    uint32_t h = 2166136261u; // FNV-1a
    for (unsigned char c : keyOf(root)) h = (h ^ c) * 16777619u;
    char text[24];
    snprintf(text, sizeof text, "survey-%08x-", (unsigned)h);
    return text;
}

bool isSurveyFile(const fs::directory_entry& e)
{
    std::error_code ec;
    return e.is_regular_file(ec) && e.path().filename().u8string().rfind("survey-", 0) == 0;
}

// Reads a survey file: its meta header, and its nodes when asked.
int readSurvey(const fs::path& file, SmSurvey& s, bool nodes)
{
    std::ifstream in(file, std::ios::binary);
    std::string line;
    if (!std::getline(in, line)) return sm_fail(SM_E_IO, "cannot read the survey " + file.u8string());
    if (line != magic + "1") return sm_fail(SM_E_UNSUPPORTED, file.u8string() + " is not a survey of format 1");
    SmSurveyMeta& m = s.meta;
    m = SmSurveyMeta{};
    m.FormatVersion = 1;
    int64_t count = -1;
    while (count < 0 && std::getline(in, line))
    {
        size_t space = line.find(' ');
        std::string key = line.substr(0, space);
        const char* value = space == std::string::npos ? "" : line.c_str() + space + 1;
        for (auto& t : textsOf(m)) if (key == t.key) sm_copy(t.buf, t.cap, unescape(value));
        for (auto& n : numbersOf(m)) if (key == n.key) *n.value = strtoll(value, nullptr, 10);
        if (key == "cancelled") m.Cancelled = atoi(value);
        if (key == "nodes") count = strtoll(value, nullptr, 10);
    }
    if (count >= 0 && !nodes) return SM_OK;
    while (count > (int64_t)s.nodes.size() && std::getline(in, line) && line.size() > 2)
    {
        char* p;
        SmSurveyNode n;
        n.dir = line[0] == 'd';
        n.allocated = strtoll(line.c_str() + 1, &p, 10);
        n.logical = strtoll(p, &p, 10);
        n.rel = unescape(*p != 0 ? p + 1 : p);
        s.nodes.push_back(std::move(n));
    }
    if (count < 0 || count != (int64_t)s.nodes.size())
        return sm_fail(SM_E_IO, "the survey " + file.u8string() + " is cut short");
    return SM_OK;
}

std::string writeSurvey(const SmSurvey& s)
{
    SmSurveyMeta m = s.meta;
    std::string out = magic + "1\n";
    for (auto& t : textsOf(m)) out += std::string(t.key) + ' ' + escape(t.buf) + '\n';
    for (auto& n : numbersOf(m)) out += std::string(n.key) + ' ' + std::to_string(*n.value) + '\n';
    out += "cancelled " + std::to_string(m.Cancelled) + "\nnodes " + std::to_string(s.nodes.size()) + '\n';
    for (auto& n : s.nodes)
        out += (n.dir ? "d " : "f ") + std::to_string(n.allocated) + ' ' + std::to_string(n.logical) + ' ' + escape(n.rel) + '\n';
    return out;
}

// The surveys of one root, newest first; only their meta headers are read.
std::vector<SmSurveyRef> listOf(const SmStore& store, const std::string& root)
{
    std::vector<SmSurveyRef> refs;
    std::string prefix = prefixOf(root), key = keyOf(root);
    std::error_code ec;
    for (auto& e : fs::directory_iterator(store.dir, ec))
    {
        SmSurvey s;
        if (!isSurveyFile(e) || e.path().filename().u8string().rfind(prefix, 0) != 0 ||
            readSurvey(e.path(), s, false) != SM_OK || keyOf(s.meta.RootPath) != key)
            continue;
        refs.push_back(SmSurveyRef{});
        sm_copy(refs.back().File, sizeof refs.back().File, e.path().u8string());
        refs.back().Meta = s.meta;
    }
    std::sort(refs.begin(), refs.end(), [](const SmSurveyRef& a, const SmSurveyRef& b)
    {
        if (a.Meta.ScannedAtUnixMs != b.Meta.ScannedAtUnixMs) return a.Meta.ScannedAtUnixMs > b.Meta.ScannedAtUnixMs;
        return strcmp(a.File, b.File) > 0;
    });
    return refs;
}
}

extern "C" {

SM_API SmSurvey* sm_survey_from_tree(const SmTree* tree, const SmSurveyMeta* meta)
{
    if (tree == nullptr || meta == nullptr || tree->allocated.empty())
    {
        sm_fail(SM_E_INVALID_ARGUMENT, "sm_survey_from_tree: no tree or no meta");
        return nullptr;
    }
    auto* s = new SmSurvey{*meta, {}};
    SmSurveyMeta& m = s->meta;
    sm_copy(m.RootPath, sizeof m.RootPath, tree->root);
    m.TotalAllocated = tree->allocated[0];
    m.TotalLogical = tree->logical[0];
    m.FileCount = tree->fileCount[0];
    m.DirCount = tree->dirCount[0];
    m.FormatVersion = 1;
    for (size_t id = 0; id < tree->allocated.size(); id++)
        if (tree->allocated[id] >= m.MinBytes || tree->logical[id] >= m.MinBytes)
            s->nodes.push_back({sm_tree_rel(*tree, (int)id), tree->allocated[id], tree->logical[id],
                (tree->flags[id] & SM_NODE_DIR) != 0});
    return s;
}

SM_API SmSurvey* sm_survey_load(const char* file)
{
    if (file == nullptr)
    {
        sm_fail(SM_E_INVALID_ARGUMENT, "sm_survey_load: no file");
        return nullptr;
    }
    auto s = std::make_unique<SmSurvey>();
    return readSurvey(fs::u8path(file), *s, true) == SM_OK ? s.release() : nullptr;
}

SM_API int sm_survey_get_meta(const SmSurvey* survey, SmSurveyMeta* out)
{
    if (survey == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_survey_get_meta: no survey");
    *out = survey->meta;
    return SM_OK;
}

SM_API void sm_survey_free(SmSurvey* survey)
{
    delete survey;
}

SM_API SmStore* sm_store_open(const char* dir)
{
    std::error_code ec;
    if (dir == nullptr || !fs::is_directory(fs::u8path(dir), ec))
    {
        sm_fail(SM_E_NOT_FOUND, std::string("sm_store_open: no folder ") + (dir == nullptr ? "" : dir));
        return nullptr;
    }
    return new SmStore{fs::u8path(dir)};
}

SM_API void sm_store_free(SmStore* store)
{
    delete store;
}

SM_API int sm_store_stats(SmStore* store, int64_t* count, int64_t* bytes)
{
    if (store == nullptr || count == nullptr || bytes == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_store_stats: no store");
    *count = *bytes = 0;
    std::error_code ec;
    for (auto& e : fs::directory_iterator(store->dir, ec))
        if (isSurveyFile(e)) { ++*count; *bytes += (int64_t)e.file_size(ec); }
    return SM_OK;
}

SM_API int sm_store_clear(SmStore* store)
{
    if (store == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_store_clear: no store");
    std::vector<fs::path> files;
    std::error_code ec;
    for (auto& e : fs::directory_iterator(store->dir, ec))
        if (isSurveyFile(e)) files.push_back(e.path());
    for (auto& f : files)
        if (!fs::remove(f, ec))
#ifdef _WIN32
            return sm_fail(SM_E_IO, "cannot remove " + f.u8string() + ": " + sm_win_error(ec.value()));
#else
            return sm_fail(SM_E_IO, "cannot remove " + f.u8string() + ": " + ec.message());
#endif
    return SM_OK;
}

SM_API int sm_store_list(SmStore* store, const char* root_path, SmSurveyRef* out, int cap)
{
    if (store == nullptr || root_path == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_store_list: no store or root");
    auto refs = listOf(*store, root_path);
    if (out == nullptr) return (int)refs.size();
    int n = std::min((int)refs.size(), cap);
    std::copy(refs.begin(), refs.begin() + n, out);
    return n;
}

SM_API int sm_store_save(SmStore* store, const SmSurvey* survey, const SmSurveyRetention* retention, SmSurveyRef* saved)
{
    if (store == nullptr || survey == nullptr || retention == nullptr)
        return sm_fail(SM_E_INVALID_ARGUMENT, "sm_store_save: no store, survey or retention");
    const SmSurveyMeta& m = survey->meta;
    fs::path file = store->dir / fs::u8path(prefixOf(m.RootPath) + std::to_string(m.ScannedAtUnixMs));
    std::error_code ec;
    {
        std::ofstream out(file, std::ios::binary | std::ios::trunc);
        if (!(out << writeSurvey(*survey)).flush())
        {
            out.close();
            fs::remove(file, ec);
            return sm_fail(SM_E_IO, "cannot write " + file.u8string());
        }
    }
    // Within this root, newest first: the first MinPerRoot stay whatever their age, none past MaxPerRoot.
    auto refs = listOf(*store, m.RootPath);
    int64_t now = std::chrono::duration_cast<std::chrono::milliseconds>(
        std::chrono::system_clock::now().time_since_epoch()).count();
    for (size_t i = 0; i < refs.size(); i++)
    {
        bool old = retention->KeepForMs != -1 && now - refs[i].Meta.ScannedAtUnixMs > retention->KeepForMs;
        if ((int)i >= retention->MaxPerRoot || ((int)i >= retention->MinPerRoot && old))
            fs::remove(fs::u8path(refs[i].File), ec);
    }
    if (saved != nullptr)
    {
        *saved = SmSurveyRef{};
        sm_copy(saved->File, sizeof saved->File, file.u8string());
        saved->Meta = m;
    }
    return SM_OK;
}

SM_API int sm_pick_baseline(const SmSurveyRef* refs, int count, int compare_with, int64_t now_ms)
{
    const int64_t week = 7LL * 24 * 60 * 60 * 1000;
    for (int i = 0; refs != nullptr && i < count; i++)
        if (compare_with != SM_COMPARE_ONE_WEEK_AGO || now_ms - refs[i].Meta.ScannedAtUnixMs >= week) return i;
    return sm_fail(SM_E_UNIMPLEMENTED, "no earlier survey qualifies");
}

}
