// The field guide (the well-known folders a tree holds and what to do with them), the protected
// set (what nothing may clear) and the clearing model (what the user marked for clearing).
#include "internal.h"

#include <algorithm>
#include <map>
#include <set>

namespace
{
// A path pattern in ASCII-folded components. "~/..." starts at the home folder, "*/..." at a
// volume root ("C:\", or "/" here); '*' stands for any one component. A pattern with neither
// anchor is a folder's name and matches that folder anywhere.
struct Pattern
{
    std::vector<std::string> parts;
    bool anchored;
};

struct Shipped
{
    const char* id;
    const char* kind;
    int verdict;
    const char* how;
    const char* actionId;
    const char* actionLabel;
    int developer;
    const char* patterns; // '|' between them
};

const Shipped shipped[] = {
    {"temp", "Temporary files", SM_VERDICT_SAFE,
     "Programs leave temporary files here and rarely need them again; Disk Cleanup (Temporary files) clears them and skips those in use.",
     "settings", "Use Disk Cleanup", 0, "~/AppData/Local/Temp|*/Windows/Temp"},
    {"browser-cache", "Browser cache", SM_VERDICT_SAFE,
     "The browser keeps copies of pages here and fetches them again when needed; close the browser, then move the folder to the Recycle Bin.",
     "trash", "Move to Recycle Bin", 0,
     "~/AppData/Local/Google/Chrome/User Data/*/Cache|~/AppData/Local/Microsoft/Edge/User Data/*/Cache|"
     "~/AppData/Local/Mozilla/Firefox/Profiles/*/cache2"},
    {"package-cache", "Package cache", SM_VERDICT_SAFE,
     "Package managers download what they need into this cache again; move it to the Recycle Bin while no install or build runs.",
     "trash", "Move to Recycle Bin", 0, "~/AppData/Local/npm-cache|~/.nuget/packages|~/AppData/Local/pip/Cache"},
    {"node-modules", "Packages of a Node.js project", SM_VERDICT_SAFE,
     "npm install brings them back from the project's package.json; move them to the Recycle Bin for projects you are not working on.",
     "trash", "Move to Recycle Bin", 1, "node_modules"},
    {"build-output", "Build output", SM_VERDICT_REVIEW,
     "The next build makes it again, but the name is common: clear it only when it sits in a project beside its .csproj, Cargo.toml or pom.xml.",
     "trash", "Move to Recycle Bin", 1, "obj|target"},
    {"recycle-bin", "Recycle Bin", SM_VERDICT_SAFE,
     "Files deleted earlier wait here to be restored; empty the Recycle Bin to free their space for good.",
     "settings", "Empty the Recycle Bin", 0, "*/$Recycle.Bin"},
    {"windows-old", "Previous Windows installation", SM_VERDICT_REVIEW,
     "Windows keeps it to go back to the previous version; once you won't, Disk Cleanup (Previous Windows installations) removes it.",
     "settings", "Use Disk Cleanup", 0, "*/Windows.old"},
    {"page-file", "Windows page file", SM_VERDICT_KEEP,
     "Windows uses it as memory; set its size under Advanced system settings (Virtual memory), never delete it.",
     "", "", 0, "*/pagefile.sys|*/swapfile.sys"},
    {"hibernation-file", "Hibernation file", SM_VERDICT_KEEP,
     "Windows saves memory here to hibernate; powercfg /hibernate off removes it if you never hibernate.",
     "", "", 0, "*/hiberfil.sys"},
    {"component-store", "Windows component store", SM_VERDICT_KEEP,
     "Windows needs these components; Disk Cleanup (Windows Update Cleanup) trims old versions, never delete them by hand.",
     "settings", "Use Disk Cleanup", 0, "*/Windows/WinSxS"},
    {"restore-points", "Restore points", SM_VERDICT_KEEP,
     "Windows keeps restore points and volume data here; System Protection sets how much space they may take.",
     "", "", 0, "*/System Volume Information"},
};

// What nothing may clear. An entry that covers what is inside covers the system and the programs;
// the others cover the folder itself only, so that what they hold stays clearable (a profile's
// caches, a disk's Windows.old). A Safe guide rule anchored at ~/ or */ opens its folder inside a
// covered root (Windows\Temp), so those stay clearable; a folder name that matches anywhere
// (node_modules) opens nothing: inside a covered root it may be a program's own (npm itself).
const struct
{
    const char* path;
    bool inside;
    const char* reason;
} guarded[] = {
    {"*", false, "the root of a disk is never cleared as a whole"},
    {"*/Windows", true, "the Windows folder holds the system itself"},
    {"*/Program Files", true, "installed programs live there; uninstall them from Settings > Apps"},
    {"*/Program Files (x86)", true, "installed programs live there; uninstall them from Settings > Apps"},
    {"*/ProgramData", true, "programs keep their shared data there"},
    {"*/System Volume Information", true, "Windows keeps restore points there"},
    {"*/Users", false, "every account's profile lives there"},
    {"~", false, "it is your profile folder; clear what is inside it, not the folder itself"},
    {"~/AppData", false, "programs keep your settings and data there"},
    {"~/AppData/Local", false, "programs keep your settings and data there"},
    {"~/AppData/Roaming", false, "programs keep your settings and data there"},
};

char lower(char c)
{
    return c >= 'A' && c <= 'Z' ? (char)(c + 32) : c;
}

// part is folded; name is taken as it is.
bool same(const std::string& part, const std::string& name)
{
    if (part == "*") return true;
    if (part.size() != name.size()) return false;
    for (size_t i = 0; i < part.size(); i++)
        if (part[i] != lower(name[i])) return false;
    return true;
}

// A path's folded components, '/' and '\\' alike, without empty ones but the first: "C:\" gives
// {"c:"}, "/" gives {""}, "/home/" gives {"", "home"}.
std::vector<std::string> split(const std::string& path)
{
    std::vector<std::string> parts(1);
    for (char c : path)
        if (c == '/' || c == '\\') parts.emplace_back();
        else parts.back() += lower(c);
    parts.erase(std::remove(parts.begin() + 1, parts.end(), ""), parts.end());
    return parts;
}

Pattern parse(const std::string& text, const std::string& home)
{
    bool inHome = text[0] == '~';
    return {split(inHome ? home + text.substr(1) : text), inHome || text[0] == '*'};
}

// Whether the first n components of path are the pattern's folder.
bool matches(const Pattern& p, const std::vector<const std::string*>& path, size_t n)
{
    if (p.anchored ? n != p.parts.size() : n < p.parts.size()) return false;
    for (size_t i = 0, at = n - p.parts.size(); i < p.parts.size(); i++)
        if (!same(p.parts[i], *path[at + i])) return false;
    return true;
}

// The components of a node's full path: the root's, then each name down to id.
std::vector<const std::string*> chain(const SmTree& t, const std::vector<std::string>& root, int id)
{
    std::vector<const std::string*> path;
    for (int at = id; at > 0; at = t.parent[at]) path.push_back(&t.names[at]);
    for (auto it = root.rbegin(); it != root.rend(); ++it) path.push_back(&*it);
    std::reverse(path.begin(), path.end());
    return path;
}

bool validId(const SmTree& t, int id)
{
    return id >= 0 && id < (int)t.parent.size();
}
}

struct SmGuide
{
    std::vector<SmGuideRuleInfo> rules;
    std::vector<std::vector<Pattern>> patterns; // per rule
    bool developer;
};

struct SmMarks
{
    std::vector<SmGuideRuleInfo> rules; // the guide's, so the marks outlive it
    std::map<int, int> ruleOf;          // node id -> index into rules
    std::set<int> anchored;             // the node ids that an anchored pattern marked
};

struct SmProtected
{
    struct Entry
    {
        const char* reason; // into guarded
        Pattern pattern;
        bool inside;
    };
    std::vector<Entry> entries;
};

struct SmClearing
{
    const SmTree* tree;
    const SmMarks* marks; // may be NULL: no guide
    const SmProtected* set;
    bool partial;
    std::vector<std::string> root; // the tree root's components
    std::vector<int> marked;       // in marking order
};

namespace
{
const SmGuideRuleInfo* ruleAt(const SmClearing& c, int id)
{
    if (c.marks == nullptr) return nullptr;
    auto found = c.marks->ruleOf.find(id);
    return found == c.marks->ruleOf.end() ? nullptr : &c.marks->rules[found->second];
}

// The guide rule of id or of the nearest marked folder holding it, or NULL.
const SmGuideRuleInfo* ruleAbove(const SmClearing& c, int id)
{
    const SmGuideRuleInfo* rule = nullptr;
    for (int at = id; at >= 0 && rule == nullptr; at = c.tree->parent[at]) rule = ruleAt(c, at);
    return rule;
}

bool isMarked(const SmClearing& c, int id)
{
    return std::find(c.marked.begin(), c.marked.end(), id) != c.marked.end();
}

// Why id may not be marked, or "" when it may. Walking up from id: a folder inside a marked one
// is already counted with it, a protected entry refuses, and an anchored Safe guide mark opens its
// folder even inside a protected root above it.
std::string refusal(const SmClearing& c, int id)
{
    const SmTree& t = *c.tree;
    if (c.partial) return "The scan is still running: folders can be marked once it has finished";
    if (!validId(t, id)) return "No such folder in this map";
    if (id == 0) return "The scanned folder itself cannot be marked: mark what is inside it";
    auto path = chain(t, c.root, id);
    bool open = false;
    for (int at = id, n = (int)path.size(); at >= 0; at = t.parent[at], n--)
    {
        if (at != id && isMarked(c, at)) return "It is inside " + sm_tree_full(t, at) + ", which is already marked";
        for (auto& e : c.set->entries)
            if (!open && (at == id || e.inside) && matches(e.pattern, path, n))
                return sm_tree_full(t, id) + " is protected: " + e.reason;
        const SmGuideRuleInfo* rule = ruleAt(c, at);
        if (rule != nullptr && rule->Verdict == SM_VERDICT_SAFE && c.marks->anchored.count(at)) open = true;
    }
    // A scan started inside a protected root (C:\Windows\System32): the root's own ancestors.
    for (int n = (int)c.root.size() - 1; n > 0 && !open; n--)
        for (auto& e : c.set->entries)
            if (e.inside && matches(e.pattern, path, n)) return sm_tree_full(t, id) + " is protected: " + e.reason;
    return "";
}
}

extern "C" {

SM_API SmGuide* sm_guide_create(const char* platform, const char* home, int include_developer)
{
    if (platform == nullptr || home == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_guide_create: no platform or home"); return nullptr; }
    if (std::string(platform) != "windows") { sm_fail(SM_E_UNSUPPORTED, std::string("no field guide for ") + platform); return nullptr; }
    auto* guide = new SmGuide{{}, {}, include_developer != 0};
    for (auto& s : shipped)
    {
        SmGuideRuleInfo info{};
        sm_copy(info.Id, sizeof info.Id, s.id);
        sm_copy(info.Kind, sizeof info.Kind, s.kind);
        info.Verdict = s.verdict;
        sm_copy(info.How, sizeof info.How, s.how);
        sm_copy(info.ActionId, sizeof info.ActionId, s.actionId);
        sm_copy(info.ActionLabel, sizeof info.ActionLabel, s.actionLabel);
        info.Developer = s.developer;
        guide->rules.push_back(info);
        guide->patterns.emplace_back();
        std::string all = s.patterns;
        for (size_t start = 0, bar; start <= all.size(); start = bar + 1)
        {
            bar = std::min(all.find('|', start), all.size());
            guide->patterns.back().push_back(parse(all.substr(start, bar - start), home));
        }
    }
    return guide;
}

SM_API void sm_guide_free(SmGuide* guide)
{
    delete guide;
}

// Every shipped rule, the developer ones too: the settings page lists them all.
SM_API int sm_guide_rules(const SmGuide* guide, SmGuideRuleInfo* out, int cap)
{
    if (guide == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_guide_rules: no guide");
    for (int i = 0; out != nullptr && i < cap && i < (int)guide->rules.size(); i++) out[i] = guide->rules[i];
    return (int)guide->rules.size();
}

SM_API SmMarks* sm_guide_annotate(const SmGuide* guide, const SmTree* tree)
{
    if (guide == nullptr || tree == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_guide_annotate: no guide or tree"); return nullptr; }
    auto* marks = new SmMarks{guide->rules, {}, {}};
    std::vector<std::string> root = split(tree->root);
    std::vector<const std::string*> path;
    for (auto& part : root) path.push_back(&part);
    // Depth first, each node with its full path's length, so that path holds exactly its
    // components. A marked folder's descendants are not visited: a rule marks the folder itself.
    std::vector<std::pair<int, size_t>> todo{{0, path.size()}};
    while (!todo.empty())
    {
        auto [id, n] = todo.back();
        todo.pop_back();
        if (id > 0) { path.resize(n - 1); path.push_back(&tree->names[id]); }
        bool dir = (tree->flags[id] & SM_NODE_DIR) != 0, found = false;
        for (size_t r = 0; r < guide->rules.size() && !found; r++)
        {
            if (guide->rules[r].Developer && !guide->developer) continue;
            for (auto& p : guide->patterns[r])
                if ((p.anchored || dir) && matches(p, path, n))
                {
                    marks->ruleOf[id] = (int)r;
                    if (p.anchored) marks->anchored.insert(id);
                    found = true;
                    break;
                }
        }
        if (found) continue;
        for (int i = 0; i < tree->childCount[id]; i++) todo.push_back({tree->childOrder[tree->childStart[id] + i], n + 1});
    }
    return marks;
}

SM_API int sm_marks_ids(const SmMarks* marks, int* out, int cap)
{
    if (marks == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_marks_ids: no marks");
    int i = 0;
    for (auto& m : marks->ruleOf)
    {
        if (out == nullptr || i >= cap) break;
        out[i++] = m.first;
    }
    return (int)marks->ruleOf.size();
}

SM_API int sm_marks_rule_of(const SmMarks* marks, int id, SmGuideRuleInfo* out)
{
    if (marks == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_marks_rule_of: no marks");
    auto found = marks->ruleOf.find(id);
    if (found == marks->ruleOf.end()) return sm_fail(SM_E_NOT_FOUND, "no field guide entry for node " + std::to_string(id));
    *out = marks->rules[found->second];
    return SM_OK;
}

SM_API int sm_marks_count(const SmMarks* marks)
{
    return marks == nullptr ? 0 : (int)marks->ruleOf.size();
}

SM_API void sm_marks_free(SmMarks* marks)
{
    delete marks;
}

SM_API SmProtected* sm_protected_create(const char* platform, const char* home)
{
    if (platform == nullptr || home == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_protected_create: no platform or home"); return nullptr; }
    if (std::string(platform) != "windows") { sm_fail(SM_E_UNSUPPORTED, std::string("no protected set for ") + platform); return nullptr; }
    auto* set = new SmProtected;
    for (auto& g : guarded) set->entries.push_back({g.reason, parse(g.path, home), g.inside});
    return set;
}

SM_API void sm_protected_free(SmProtected* set)
{
    delete set;
}

SM_API SmClearing* sm_clearing_create(const SmTree* tree, const SmMarks* marks, const SmProtected* set, int partial)
{
    if (tree == nullptr || set == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_clearing_create: no tree or protected set"); return nullptr; }
    return new SmClearing{tree, marks, set, partial != 0, split(tree->root), {}};
}

SM_API void sm_clearing_free(SmClearing* clearing)
{
    delete clearing;
}

SM_API int sm_clearing_target(const SmClearing* clearing, int id)
{
    if (clearing == nullptr || clearing->partial || !validId(*clearing->tree, id)) return 0;
    if (isMarked(*clearing, id)) return 2;
    return refusal(*clearing, id).empty() ? 1 : 0;
}

// Marking a folder absorbs the marked folders inside it, and a folder inside a marked one is
// refused, so that no bytes are counted twice.
SM_API int sm_clearing_mark(SmClearing* clearing, int id)
{
    if (clearing == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_clearing_mark: no clearing model");
    if (!clearing->partial && validId(*clearing->tree, id) && isMarked(*clearing, id)) return SM_OK;
    std::string why = refusal(*clearing, id);
    if (!why.empty()) return sm_fail(SM_E_STATE, why);
    auto& marked = clearing->marked;
    marked.erase(std::remove_if(marked.begin(), marked.end(), [&](int m) {
        for (int at = m; at >= 0; at = clearing->tree->parent[at])
            if (at == id) return true;
        return false;
    }), marked.end());
    marked.push_back(id);
    return SM_OK;
}

SM_API int sm_clearing_unmark(SmClearing* clearing, int id)
{
    if (clearing == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_clearing_unmark: no clearing model");
    auto found = std::find(clearing->marked.begin(), clearing->marked.end(), id);
    if (found == clearing->marked.end()) return sm_fail(SM_E_NOT_FOUND, "node " + std::to_string(id) + " is not marked");
    clearing->marked.erase(found);
    return SM_OK;
}

SM_API int sm_clearing_marked(const SmClearing* clearing, SmMarkedItem* out, int cap)
{
    if (clearing == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_clearing_marked: no clearing model");
    const SmTree& t = *clearing->tree;
    for (int i = 0; out != nullptr && i < cap && i < (int)clearing->marked.size(); i++)
    {
        int id = clearing->marked[i];
        const SmGuideRuleInfo* rule = ruleAbove(*clearing, id);
        SmMarkedItem& item = out[i];
        item = SmMarkedItem{};
        item.Id = id;
        sm_copy(item.Name, sizeof item.Name, t.names[id]);
        sm_copy(item.Path, sizeof item.Path, sm_tree_full(t, id));
        item.Bytes = t.allocated[id];
        item.Verdict = rule != nullptr ? rule->Verdict : SM_VERDICT_REVIEW;
        sm_copy(item.Message, sizeof item.Message,
            rule != nullptr ? rule->How : "Not in the field guide: check what it holds before clearing it");
    }
    return (int)clearing->marked.size();
}

SM_API int64_t sm_clearing_marked_bytes(const SmClearing* clearing)
{
    int64_t bytes = 0;
    if (clearing != nullptr)
        for (int id : clearing->marked) bytes += clearing->tree->allocated[id];
    return bytes;
}

}
