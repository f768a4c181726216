// A plain stand-in for SpaceMap's renderer (the map view): it draws nothing and keeps the view's
// state (tree, diff, marks, theme, options, zoom root, hover, selection, the 3D map's angle) so
// that the program's code runs. The shown level is laid out as plain squarified tiles, so that
// hover, clicks, keys and tile look-ups work and raise their events as the real view's do.
#include "spacemap.h"
#include "internal.h"

#include <algorithm>
#include <cmath>
#include <deque>
#include <vector>

struct SmView
{
    uint32_t widthPx = 0, heightPx = 0;
    float scale = 1;
    const SmTree* tree = nullptr;
    const SmDiff* diff = nullptr;
    const SmMarks* marks = nullptr;
    SmTheme theme{};
    SmViewOptions options{};
    int root = 0, hover = -1, selected = -1; // node ids, -1 for none
    float angle = 0;                         // degrees the 3D map is turned
    bool down = false, dragging = false;
    int button = 0;
    float downX = 0, downY = 0, downAngle = 0;
    std::vector<SmViewTile> tiles;
    std::deque<SmViewEvent> events;
    uint64_t frames = 0, scenes = 0;
};

namespace
{
const float MarkerDips = 16;   // the guide marker: a square in a marked tile's top-right corner
const float DragDips = 4;      // a press that moves further than this is a drag
const float RotateStep = 15;   // degrees per rotate key
const float DipsPerDegree = 2; // Sm.ReliefDragDipsPerDegree

int64_t SizeOf(const SmView& v, int id)
{
    return v.options.Mode == SM_SIZE_LOGICAL ? v.tree->logical[id] : v.tree->allocated[id];
}

// The children of the zoom root, biggest first, squarified into the view's size in DIPs.
void Layout(SmView& v)
{
    v.tiles.clear();
    v.scenes++;
    v.frames++;
    float w = v.widthPx / v.scale, h = v.heightPx / v.scale;
    if (v.tree == nullptr || w <= 0 || h <= 0) return;
    const SmTree& t = *v.tree;
    std::vector<int> kids;
    for (int i = 0; i < t.childCount[v.root]; i++)
    {
        int id = t.childOrder[t.childStart[v.root] + i];
        if (SizeOf(v, id) > 0) kids.push_back(id);
    }
    std::stable_sort(kids.begin(), kids.end(), [&](int a, int b) { return SizeOf(v, a) > SizeOf(v, b); });
    double total = 0;
    for (int id : kids) total += (double)SizeOf(v, id);
    if (total <= 0) return;
    double perByte = (double)w * h / total;
    auto area = [&](size_t k) { return SizeOf(v, kids[k]) * perByte; };
    double x = 0, y = 0, rw = w, rh = h;
    for (size_t i = 0; i < kids.size();)
    {
        // Grow the row along the short side while its worst aspect ratio improves.
        double side = std::min(rw, rh), sum = 0, best = INFINITY;
        size_t j = i;
        for (; j < kids.size(); j++)
        {
            double s = sum + area(j);
            double worst = std::max(side * side * area(i) / (s * s), s * s / (side * side * area(j)));
            if (worst > best) break;
            best = worst;
            sum = s;
        }
        double thick = sum / side, pos = 0;
        for (size_t k = i; k < j; k++)
        {
            double len = area(k) / thick;
            SmViewTile tile{{SM_TARGET_NODE, kids[k]}, 0, 0, 0, 0, 1, -1};
            if (rw >= rh) tile.X = (float)x, tile.Y = (float)(y + pos), tile.W = (float)thick, tile.H = (float)len;
            else tile.X = (float)(x + pos), tile.Y = (float)y, tile.W = (float)len, tile.H = (float)thick;
            pos += len;
            // Children under a pixel are left out.
            if (tile.W * v.scale >= 1 && tile.H * v.scale >= 1) v.tiles.push_back(tile);
        }
        if (rw >= rh) x += thick, rw -= thick;
        else y += thick, rh -= thick;
        i = j;
    }
}

void Push(SmView& v, int kind, int node, float x, float y)
{
    SmViewEvent e{kind, {node < 0 ? SM_TARGET_NONE : SM_TARGET_NODE, node}, x, y};
    v.events.push_back(e);
}

int TileAt(const SmView& v, float x, float y)
{
    for (size_t i = 0; i < v.tiles.size(); i++)
    {
        const SmViewTile& t = v.tiles[i];
        if (x >= t.X && x < t.X + t.W && y >= t.Y && y < t.Y + t.H) return (int)i;
    }
    return -1;
}

int NodeAt(const SmView& v, float x, float y)
{
    int i = TileAt(v, x, y);
    return i < 0 ? -1 : v.tiles[i].Target.Node;
}

int IndexOf(const SmView& v, int node)
{
    for (size_t i = 0; i < v.tiles.size(); i++)
        if (v.tiles[i].Target.Node == node) return (int)i;
    return -1;
}

void Hover(SmView& v, int node, float x, float y)
{
    if (node == v.hover) return;
    v.hover = node;
    Push(v, SM_EVENT_HOVER_CHANGED, node, x, y);
}

void Select(SmView& v, int node)
{
    if (node == v.selected) return;
    v.selected = node;
    int i = IndexOf(v, node);
    float x = i < 0 ? 0 : v.tiles[i].X + v.tiles[i].W / 2, y = i < 0 ? 0 : v.tiles[i].Y + v.tiles[i].H / 2;
    Push(v, SM_EVENT_SELECTION_CHANGED, node, x, y);
}

// Shows the inside of node; what was hovered or selected is no longer shown.
void ZoomTo(SmView& v, int node)
{
    v.root = node;
    v.hover = v.selected = -1;
    Layout(v);
}

void Activate(SmView& v, int node, float x, float y)
{
    if (node < 0) return;
    Push(v, SM_EVENT_ACTIVATE, node, x, y);
    if (v.tree->childCount[node] > 0) ZoomTo(v, node);
}

// Zooms out to the ancestor of the zoom root at depth; the folder left is selected.
void ZoomOutTo(SmView& v, bool top)
{
    if (v.tree == nullptr || v.root == 0) return;
    int left = v.root;
    while (top && v.tree->parent[left] != 0) left = v.tree->parent[left];
    ZoomTo(v, v.tree->parent[left]);
    Select(v, left);
}

bool Marked(const SmView& v, int node)
{
    SmGuideRuleInfo info;
    return v.options.ShowMarkers && v.marks != nullptr && sm_marks_rule_of(v.marks, node, &info) == SM_OK;
}

void Up(SmView& v, const SmPointerEvent& e)
{
    int i = TileAt(v, e.X, e.Y);
    int node = i < 0 ? -1 : v.tiles[i].Target.Node;
    if (e.Button == 1)
    {
        Push(v, SM_EVENT_CONTEXT_MENU, node, e.X, e.Y);
        return;
    }
    if (e.Button != 0 || v.dragging) return;
    Select(v, node);
    const SmViewTile* t = i < 0 ? nullptr : &v.tiles[i];
    if (t != nullptr && Marked(v, node) && e.X >= t->X + t->W - MarkerDips && e.Y < t->Y + MarkerDips)
        Push(v, SM_EVENT_GUIDE_MARKER, node, e.X, e.Y);
    else if (e.Clicks == 2)
        Activate(v, node, e.X, e.Y);
}
}

extern "C" {

SM_API int sm_view_three_d_available(void)
{
    return 1;
}

SM_API SmView* sm_view_create(const SmViewDesc* desc)
{
    if (desc == nullptr)
    {
        sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_create: no description");
        return nullptr;
    }
    SmView* v = new SmView();
    sm_view_resize(v, desc->WidthPx, desc->HeightPx, desc->Scale);
    return v;
}

SM_API void sm_view_free(SmView* view)
{
    delete view;
}

SM_API int sm_view_resize(SmView* view, uint32_t width_px, uint32_t height_px, float scale)
{
    if (view == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_resize: no view");
    view->widthPx = width_px;
    view->heightPx = height_px;
    view->scale = scale > 0 ? scale : 1;
    Layout(*view);
    return SM_OK;
}

SM_API int sm_view_set_tree(SmView* view, const SmTree* tree)
{
    if (view == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_set_tree: no view");
    view->tree = tree;
    ZoomTo(*view, 0);
    return SM_OK;
}

SM_API int sm_view_set_diff(SmView* view, const SmDiff* diff)
{
    if (view == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_set_diff: no view");
    view->diff = diff;
    view->frames++;
    return SM_OK;
}

SM_API int sm_view_set_marks(SmView* view, const SmMarks* marks)
{
    if (view == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_set_marks: no view");
    view->marks = marks;
    view->frames++;
    return SM_OK;
}

SM_API int sm_view_set_theme(SmView* view, const SmTheme* theme)
{
    if (view == nullptr || theme == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_set_theme: no view or theme");
    view->theme = *theme;
    view->frames++;
    return SM_OK;
}

SM_API int sm_view_set_options(SmView* view, const SmViewOptions* options)
{
    if (view == nullptr || options == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_set_options: no view or options");
    view->options = *options;
    Layout(*view);
    return SM_OK;
}

SM_API int sm_view_zoom_to(SmView* view, int node)
{
    if (view == nullptr || view->tree == nullptr) return sm_fail(SM_E_STATE, "sm_view_zoom_to: no tree shown");
    if (node < 0 || node >= (int)view->tree->childCount.size() || view->tree->childCount[node] == 0)
        return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_zoom_to: node " + std::to_string(node) + " is not a folder with contents");
    ZoomTo(*view, node);
    return SM_OK;
}

SM_API int sm_view_zoom_out(SmView* view)
{
    if (view == nullptr || view->tree == nullptr || view->root == 0) return sm_fail(SM_E_STATE, "sm_view_zoom_out: at the top");
    ZoomTo(*view, view->tree->parent[view->root]);
    return SM_OK;
}

SM_API int sm_view_zoom_root(const SmView* view)
{
    return view == nullptr ? 0 : view->root;
}

SM_API int sm_view_pointer(SmView* view, const SmPointerEvent* event)
{
    if (view == nullptr || event == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_pointer: no view or event");
    SmView& v = *view;
    const SmPointerEvent& e = *event;
    v.frames++;
    switch (e.Kind)
    {
    case SM_POINTER_MOVE:
        if (v.down && v.button == 0 && v.options.Kind == SM_VIEW_RELIEF &&
            (v.dragging || std::fabs(e.X - v.downX) > DragDips || std::fabs(e.Y - v.downY) > DragDips))
        {
            v.dragging = true;
            v.angle = v.downAngle + (e.X - v.downX) / DipsPerDegree;
        }
        else if (!v.dragging) Hover(v, NodeAt(v, e.X, e.Y), e.X, e.Y);
        break;
    case SM_POINTER_DOWN:
        v.down = true;
        v.dragging = false;
        v.button = e.Button;
        v.downX = e.X;
        v.downY = e.Y;
        v.downAngle = v.angle;
        break;
    case SM_POINTER_UP:
        if (v.down && v.tree != nullptr) Up(v, e);
        v.down = v.dragging = false;
        break;
    case SM_POINTER_LEAVE:
        Hover(v, -1, e.X, e.Y);
        break;
    case SM_POINTER_CANCEL:
        v.down = v.dragging = false;
        break;
    }
    return SM_OK;
}

// 1 when the view took the key (it changed something or raised an event), 0 when it did not.
SM_API int sm_view_key(SmView* view, const SmKeyEvent* event)
{
    if (view == nullptr || event == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_key: no view or event");
    SmView& v = *view;
    if (event->Kind != 0 || v.tree == nullptr) return 0;
    int root = v.root, selected = v.selected;
    float angle = v.angle;
    size_t queued = v.events.size();
    int n = (int)v.tiles.size(), i = IndexOf(v, v.selected);
    switch (event->Key)
    {
    case SM_KEY_LEFT:
    case SM_KEY_UP:
        if (n > 0) Select(v, v.tiles[i < 0 ? n - 1 : std::max(i - 1, 0)].Target.Node);
        break;
    case SM_KEY_RIGHT:
    case SM_KEY_DOWN:
        if (n > 0) Select(v, v.tiles[std::min(i + 1, n - 1)].Target.Node);
        break;
    case SM_KEY_END:
        if (n > 0) Select(v, v.tiles[n - 1].Target.Node);
        break;
    case SM_KEY_ENTER:
    case SM_KEY_SPACE:
    case SM_KEY_PLUS:
        if (i >= 0) Activate(v, v.selected, v.tiles[i].X + v.tiles[i].W / 2, v.tiles[i].Y + v.tiles[i].H / 2);
        break;
    case SM_KEY_BACKSPACE:
    case SM_KEY_MINUS:
        ZoomOutTo(v, false);
        break;
    case SM_KEY_HOME:
        ZoomOutTo(v, true);
        break;
    case SM_KEY_ESCAPE:
        Select(v, -1);
        break;
    case SM_KEY_CONTEXT_MENU:
        if (i >= 0) Push(v, SM_EVENT_CONTEXT_MENU, v.selected, v.tiles[i].X + v.tiles[i].W / 2, v.tiles[i].Y + v.tiles[i].H / 2);
        break;
    case SM_KEY_ROTATE_LEFT:
    case SM_KEY_ROTATE_RIGHT:
        if (v.options.Kind == SM_VIEW_RELIEF) v.angle += event->Key == SM_KEY_ROTATE_LEFT ? -RotateStep : RotateStep;
        break;
    }
    bool took = v.root != root || v.selected != selected || v.angle != angle || v.events.size() != queued;
    if (took) v.frames++;
    return took ? 1 : 0;
}

SM_API int sm_view_next_event(SmView* view, SmViewEvent* out)
{
    if (view == nullptr || out == nullptr || view->events.empty()) return 0;
    *out = view->events.front();
    view->events.pop_front();
    return 1;
}

SM_API int sm_view_tiles(const SmView* view, SmViewTile* out, int cap)
{
    if (view == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_tiles: no view");
    int n = (int)view->tiles.size();
    if (out == nullptr) return n;
    n = std::min(n, cap);
    std::copy(view->tiles.begin(), view->tiles.begin() + std::max(n, 0), out);
    return n;
}

SM_API int sm_view_settle(SmView* view)
{
    if (view == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_settle: no view");
    return SM_OK;
}

SM_API int sm_view_replay(SmView* view, int span_ms)
{
    (void)span_ms;
    if (view == nullptr || view->diff == nullptr) return sm_fail(SM_E_STATE, "sm_view_replay: no changes to replay");
    view->frames++;
    return SM_OK;
}

SM_API int sm_view_status(const SmView* view, SmViewStatus* out)
{
    if (view == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_view_status: no view or status");
    *out = SmViewStatus{};
    out->SurfaceOk = 1;
    out->Warp = (sm_gfx_flags() & 1) != 0;
    sm_copy(out->Renderer, sizeof out->Renderer, "stand-in");
    sm_copy(out->Adapter, sizeof out->Adapter, "none");
    out->WidthPx = view->widthPx;
    out->HeightPx = view->heightPx;
    out->Scale = view->scale;
    out->Frames = view->frames;
    out->SceneRenders = view->scenes;
    return SM_OK;
}

SM_API int sm_view_screenshot(SmView* view, const char* png_path)
{
    (void)view;
    (void)png_path;
    return sm_fail(SM_E_UNSUPPORTED, "the renderer stand-in draws nothing");
}
}
