// Formatting: every number and date the front end shows (Format.cs).
//
// The digit rule, for every size: the largest unit the figure reaches (after rounding), one
// decimal below 10 and whole numbers from 10 up: "512 B", "8.4 GB", "12 GB", "239 GB". SM_UNITS_GB
// counts in powers of 1000 (KB, MB, GB), SM_UNITS_GIB in powers of 1024 (KiB, MiB, GiB). The unit
// always follows a space (UsageChart cuts the number off at it); the compact form drops the space
// and the unit's B ("8.4G", "300M").
#include "internal.h"

#include <cmath>
#include <cstdio>
#include <cstdlib>
#include <ctime>

namespace
{
const char* unitNames[2][6] = {
    {"B", "KB", "MB", "GB", "TB", "PB"},
    {"B", "KiB", "MiB", "GiB", "TiB", "PiB"},
};

double baseOf(int units)
{
    return units == SM_UNITS_GIB ? 1024.0 : 1000.0;
}

// The unit a magnitude is shown in: 999.6 MB rounds to 1000 and so shows as "1.0 GB".
int unitOf(double bytes, int units)
{
    double base = baseOf(units);
    int unit = 0;
    while (unit < 5 && bytes >= base * 0.9995) { bytes /= base; unit++; }
    return unit;
}

std::string number(double value)
{
    char text[32];
    // 9.96 rounds to 10.0, which the rule writes whole.
    if (value < 9.95) snprintf(text, sizeof text, "%.1f", value);
    else snprintf(text, sizeof text, "%.0f", value);
    return text;
}

std::string sized(int64_t bytes, int unit, int units, bool compact)
{
    std::string sign = bytes < 0 ? "-" : "";
    double magnitude = std::fabs((double)bytes);
    std::string name = unitNames[units == SM_UNITS_GIB][unit];
    std::string figure = unit == 0 ? std::to_string((int64_t)magnitude)
                                   : number(magnitude / std::pow(baseOf(units), unit));
    if (!compact) return sign + figure + " " + name;
    return sign + figure + (unit == 0 ? name : name.substr(0, 1));
}

std::string size(int64_t bytes, int units, bool compact)
{
    return sized(bytes, unitOf(std::fabs((double)bytes), units), units, compact);
}
}

extern "C" {

SM_API int sm_format_size(int64_t bytes, int units, int compact, char* buf, size_t cap)
{
    return sm_fill(buf, cap, size(bytes, units, compact != 0));
}

// flags: none are defined; callers pass 0.
SM_API int sm_format_size_scaled(int64_t bytes, int64_t scale_of, int units, int flags, char* buf, size_t cap)
{
    (void)flags;
    return sm_fill(buf, cap, sized(bytes, unitOf(std::fabs((double)scale_of), units), units, false));
}

SM_API int sm_format_delta(int64_t bytes, int units, int flags, char* buf, size_t cap)
{
    (void)flags;
    if (std::llabs(bytes) < SM_NO_CHANGE_BELOW) return sm_fill(buf, cap, "no change");
    return sm_fill(buf, cap, (bytes > 0 ? "+" : "") + size(bytes, units, false));
}

SM_API int sm_format_count(int64_t n, char* buf, size_t cap)
{
    std::string digits = std::to_string(n < 0 ? -(uint64_t)n : (uint64_t)n), text;
    for (size_t i = 0; i < digits.size(); i++)
    {
        if (i > 0 && (digits.size() - i) % 3 == 0) text += ',';
        text += digits[i];
    }
    return sm_fill(buf, cap, (n < 0 ? "-" : "") + text);
}

// "14 Aug 2024" in local time, English month names whatever the C locale.
SM_API int sm_format_short_date(int64_t unix_ms, char* buf, size_t cap)
{
    static const char* months[] = {"Jan", "Feb", "Mar", "Apr", "May", "Jun",
                                   "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"};
    time_t t = (time_t)(unix_ms / 1000);
    struct tm local = sm_local_time(t);
    char text[32];
    snprintf(text, sizeof text, "%d %s %d", local.tm_mday, months[local.tm_mon], local.tm_year + 1900);
    return sm_fill(buf, cap, text);
}

// m:ss, minutes going past 59 ("75:03"); the seconds are cut, not rounded, as a clock ticks.
SM_API int sm_format_clock(double seconds, char* buf, size_t cap)
{
    int64_t whole = seconds > 0 ? (int64_t)seconds : 0;
    char text[32];
    snprintf(text, sizeof text, "%lld:%02d", (long long)(whole / 60), (int)(whole % 60));
    return sm_fill(buf, cap, text);
}

}
