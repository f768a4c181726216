// The diff: two surveys compared folder by folder, the headline that names where most of the
// change went, and the first-level folders' rows.
#include "survey.h"

#include <algorithm>
#include <cstdlib>
#include <map>

namespace
{
struct Change
{
    int64_t before = 0, after = 0;
    bool inBefore = false, inAfter = false;
};

using Folder = std::pair<const std::string, Change>;

int64_t deltaOf(const Folder* f)
{
    return f->second.after - f->second.before;
}
}

struct SmDiff
{
    int64_t since, total, threshold;
    // By root-relative path, so the paths under a folder lie right after it.
    std::map<std::string, Change> folders;
};

namespace
{
// The folders directly inside parent ("" for the root).
template <typename F> void eachChild(const SmDiff& diff, const std::string& parent, F f)
{
    std::string prefix = parent.empty() ? "" : parent + "/";
    for (auto it = diff.folders.lower_bound(prefix);
         it != diff.folders.end() && it->first.compare(0, prefix.size(), prefix) == 0; ++it)
        if (it->first.size() > prefix.size() && it->first.find('/', prefix.size()) == std::string::npos) f(*it);
}

// Biggest change first, either way; equal ones stay in path order.
void sortByChange(std::vector<const Folder*>& rows)
{
    std::stable_sort(rows.begin(), rows.end(), [](const Folder* a, const Folder* b)
    {
        return std::abs(deltaOf(a)) > std::abs(deltaOf(b));
    });
}

SmDirDelta rowOf(const Folder* f)
{
    SmDirDelta row{};
    sm_copy(row.Path, sizeof row.Path, f->first);
    sm_copy(row.Name, sizeof row.Name, f->first.substr(f->first.rfind('/') + 1));
    row.Before = f->second.before;
    row.After = f->second.after;
    row.IsNew = !f->second.inBefore;
    row.IsGone = !f->second.inAfter;
    return row;
}
}

extern "C" {

SM_API SmDiff* sm_diff_compare(const SmSurvey* before, const SmSurvey* after, int64_t threshold, int size_basis)
{
    if (before == nullptr || after == nullptr)
    {
        sm_fail(SM_E_INVALID_ARGUMENT, "sm_diff_compare: no survey");
        return nullptr;
    }
    bool logical = size_basis == SM_SIZE_LOGICAL;
    auto* diff = new SmDiff{before->meta.ScannedAtUnixMs,
        logical ? after->meta.TotalLogical - before->meta.TotalLogical
                : after->meta.TotalAllocated - before->meta.TotalAllocated,
        threshold, {}};
    for (const SmSurvey* s : {before, after})
        for (auto& n : s->nodes)
        {
            if (!n.dir || n.rel.empty()) continue;
            Change& c = diff->folders[n.rel];
            (s == before ? c.before : c.after) = logical ? n.logical : n.allocated;
            (s == before ? c.inBefore : c.inAfter) = true;
        }
    return diff;
}

SM_API void sm_diff_free(SmDiff* diff)
{
    delete diff;
}

SM_API int sm_diff_headline(const SmDiff* diff, SmHeadline* out)
{
    if (diff == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_diff_headline: no diff");
    *out = SmHeadline{};
    out->SinceUnixMs = diff->since;
    out->Total = diff->total;
    // Each first-level change of at least the threshold is followed down while one subfolder holds
    // most of it (more than half, the same way), so a part names where the change happened.
    std::vector<const Folder*> parts;
    eachChild(*diff, "", [&](const Folder& top)
    {
        if (deltaOf(&top) == 0 || std::abs(deltaOf(&top)) < diff->threshold) return;
        const Folder* at = nullptr;
        for (const Folder* next = &top; next != nullptr;)
        {
            at = next;
            next = nullptr;
            eachChild(*diff, at->first, [&](const Folder& c)
            {
                int64_t d = deltaOf(&c), whole = deltaOf(at);
                if ((d > 0) == (whole > 0) && std::abs(d) >= diff->threshold && 2 * std::abs(d) > std::abs(whole)) next = &c;
            });
        }
        parts.push_back(at);
    });
    sortByChange(parts);
    out->Count = std::min((int)parts.size(), SM_HEADLINE_MAX_PARTS);
    for (int i = 0; i < out->Count; i++) out->Parts[i] = rowOf(parts[i]);
    return SM_OK;
}

SM_API int sm_diff_deltas(const SmDiff* diff, SmDirDelta* out, int cap)
{
    if (diff == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_diff_deltas: no diff");
    std::vector<const Folder*> rows;
    eachChild(*diff, "", [&](const Folder& f) { rows.push_back(&f); });
    if (out == nullptr) return (int)rows.size();
    sortByChange(rows);
    int n = std::min((int)rows.size(), cap);
    for (int i = 0; i < n; i++) out[i] = rowOf(rows[i]);
    return n;
}

}
