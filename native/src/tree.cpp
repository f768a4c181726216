// The tree a scan hands over: its arrays, and the names and paths of its nodes.
#include "internal.h"

#include <algorithm>

namespace
{
bool valid(const SmTree* tree, int id)
{
    return tree != nullptr && id >= 0 && id < (int)tree->names.size();
}

int badId(const char* call, int id)
{
    return sm_fail(SM_E_INVALID_ARGUMENT, std::string(call) + ": no node " + std::to_string(id));
}
}

std::string sm_tree_rel(const SmTree& tree, int id)
{
    std::string rel;
    for (; id > 0; id = tree.parent[id]) rel = rel.empty() ? tree.names[id] : tree.names[id] + "/" + rel;
    return rel;
}

std::string sm_tree_full(const SmTree& tree, int id)
{
    std::string path = tree.root;
    if (id > 0)
    {
        std::string rel = sm_tree_rel(tree, id);
        std::replace(rel.begin(), rel.end(), '/', sm_separator);
        if (path.back() != '/' && path.back() != '\\') path += sm_separator;
        path += rel;
    }
    return path;
}

extern "C" {

SM_API int sm_tree_get_arrays(const SmTree* tree, SmTreeArrays* out)
{
    if (tree == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_tree_get_arrays: no tree");
    // The arrays are handed out writable as the ABI has them; nothing writes through them.
    SmTree* t = const_cast<SmTree*>(tree);
    out->Length = (int32_t)t->names.size();
    out->Logical = t->logical.data();
    out->Allocated = t->allocated.data();
    out->Parent = t->parent.data();
    out->ChildStart = t->childStart.data();
    out->ChildCount = t->childCount.data();
    out->ChildOrder = t->childOrder.data();
    out->FileCount = t->fileCount.data();
    out->DirCount = t->dirCount.data();
    out->Flags = t->flags.data();
    return SM_OK;
}

SM_API const char* sm_tree_root_path(const SmTree* tree)
{
    if (tree == nullptr) { sm_fail(SM_E_INVALID_ARGUMENT, "sm_tree_root_path: no tree"); return nullptr; }
    return tree->root.c_str();
}

SM_API const char* sm_tree_name(const SmTree* tree, int id)
{
    if (!valid(tree, id)) { badId("sm_tree_name", id); return nullptr; }
    return tree->names[id].c_str();
}

SM_API int sm_tree_path(const SmTree* tree, int id, char* buf, int cap)
{
    if (!valid(tree, id)) return badId("sm_tree_path", id);
    return sm_fill(buf, cap > 0 ? cap : 0, sm_tree_full(*tree, id));
}

SM_API int sm_tree_relative_path(const SmTree* tree, int id, char* buf, int cap)
{
    if (!valid(tree, id)) return badId("sm_tree_relative_path", id);
    return sm_fill(buf, cap > 0 ? cap : 0, sm_tree_rel(*tree, id));
}

SM_API void sm_tree_free(SmTree* tree)
{
    delete tree;
}

}
