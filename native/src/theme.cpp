// The built-in map themes (MapThemes.Pick): night, and high contrast for the system's contrast
// setting. Both dark. Colours are 0xAARRGGBB.
#include "internal.h"

#include <cstring>

namespace
{
// Each role's colour on night and on high contrast. Grew is orange and shrank blue, as the
// welcome pages say; high contrast keeps black grounds, white lines and pure hues.
struct Role
{
    uint32_t SmTheme::*field;
    uint32_t night, contrast;
};

const Role roles[] = {
    {&SmTheme::Bg, 0xFF0F1318, 0xFF000000},
    {&SmTheme::Surface, 0xFF171C23, 0xFF000000},
    {&SmTheme::Raised, 0xFF202730, 0xFF1A1A1A},
    {&SmTheme::Line, 0xFF313A45, 0xFFFFFFFF},
    {&SmTheme::Ink, 0xFFE6EBF1, 0xFFFFFFFF},
    {&SmTheme::Muted, 0xFF8D97A3, 0xFFE0E0E0},
    {&SmTheme::Accent, 0xFF4C9AFF, 0xFFFFFF00},
    {&SmTheme::AccentInk, 0xFF0A1628, 0xFF000000},
    {&SmTheme::Grew, 0xFFE8833A, 0xFFFF9900},
    {&SmTheme::GrewText, 0xFFFFA15C, 0xFFFFB040},
    {&SmTheme::Shrank, 0xFF3D7FD9, 0xFF00E5FF},
    {&SmTheme::NeutralTile, 0xFF2B333D, 0xFF000000},
    {&SmTheme::Sea, 0xFF0B1522, 0xFF000000},
    {&SmTheme::SeaLine, 0xFF1E3550, 0xFFFFFFFF},
    {&SmTheme::HatchGround, 0xFF1A2028, 0xFF000000},
    {&SmTheme::Frame, 0xFF3E4753, 0xFFFFFFFF},
    {&SmTheme::SwitchOff, 0xFF6B7480, 0xFFFFFFFF},
    {&SmTheme::Danger, 0xFFF2554C, 0xFFFF6060},
    {&SmTheme::VerdictSafeBg, 0xFF15361F, 0xFF000000},
    {&SmTheme::VerdictSafeFg, 0xFF6FD37F, 0xFF40FF40},
    {&SmTheme::VerdictReviewBg, 0xFF3A300F, 0xFF000000},
    {&SmTheme::VerdictReviewFg, 0xFFE8BE50, 0xFFFFFF00},
    {&SmTheme::VerdictKeepBg, 0xFF3C1A1C, 0xFF000000},
    {&SmTheme::VerdictKeepFg, 0xFFFF8C84, 0xFFFF8080},
    {&SmTheme::ControlLine, 0xFF4A5360, 0xFFFFFFFF},
    {&SmTheme::InkSoft, 0xFFC3CBD4, 0xFFFFFFFF},
    {&SmTheme::Faint, 0xFF222931, 0xFF808080},
    {&SmTheme::Hover, 0xFF2E3D50, 0xFF404000},
    {&SmTheme::GrewInk, 0xFFFFB67D, 0xFFFFB040},
    {&SmTheme::ShrankInk, 0xFF7DBBFF, 0xFF00E5FF},
    {&SmTheme::TileLine, 0xFF0F1318, 0xFFFFFFFF},
};

// The tile tints by rank, six distinguishable hues.
const uint32_t categories[2][6] = {
    {0xFF4F7CAC, 0xFFD08C3E, 0xFF5E9E5A, 0xFFA4789E, 0xFF5FA8A3, 0xFFC2B04A},
    {0xFFFFFFFF, 0xFFFFFF00, 0xFF00FFFF, 0xFF40FF40, 0xFFFF40FF, 0xFFFFA000},
};
}

extern "C" SM_API int sm_theme_by_id(const char* id, SmTheme* out)
{
    if (id == nullptr || out == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_theme_by_id: no id or no theme");
    bool contrast = strcmp(id, "high-contrast") == 0;
    if (!contrast && strcmp(id, "night") != 0)
        return sm_fail(SM_E_NOT_FOUND, std::string("no theme named \"") + id + "\" (night, high-contrast)");
    SmTheme t = {};
    for (const Role& r : roles) t.*r.field = contrast ? r.contrast : r.night;
    memcpy(t.Category, categories[contrast], sizeof t.Category);
    t.IsDark = 1;
    sm_copy(t.Id, sizeof t.Id, id);
    sm_copy(t.Name, sizeof t.Name, contrast ? "High contrast" : "Night");
    *out = t;
    return SM_OK;
}
