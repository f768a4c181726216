// What the core's parts share behind the ABI: the error and buffer helpers of runtime.cpp and the
// tree that the scanner builds and the rest read.
#pragma once

#include "spacemap.h"

#include <cstdint>
#include <ctime>
#include <string>
#include <vector>

// Sets this thread's last error text and returns code, so a failing call ends in one line.
int sm_fail(int code, const std::string& message);

// A fill call's body: copies text into buf (cut at cap - 1 bytes) and returns its full length.
int sm_fill(char* buf, size_t cap, const std::string& text);

// Copies text into a fixed struct buffer, cut on a UTF-8 boundary, always terminated.
void sm_copy(char* dst, size_t cap, const std::string& text);

// A time in this machine's time zone, the same on every platform.
struct tm sm_local_time(time_t t);

#ifdef _WIN32
// UTF-8 <-> UTF-16 for the wide Windows calls, and a Windows error code's text in UTF-8.
std::wstring sm_wide(const std::string& text);
std::string sm_utf8(const wchar_t* text);
std::string sm_win_error(unsigned long code);
#endif

// The SmInitOptions.GfxFlags the runtime was started with (SM_GFX_* of Sm.cs: 1 WARP, 2 debug).
uint32_t sm_gfx_flags();

// A finished (or snapshot) tree: parallel arrays over node ids, 0 the root. Each node's children
// lie at childOrder[childStart[id] .. + childCount[id]], biggest allocated size first.
struct SmTree
{
    std::string root; // the scanned path as given, without a trailing separator (but "C:\", "/")
    std::vector<std::string> names;
    std::vector<int64_t> logical, allocated;
    std::vector<int32_t> parent, childStart, childCount, childOrder;
    std::vector<uint32_t> fileCount, dirCount;
    std::vector<uint8_t> flags;
};

// The separator of the platform's full paths.
#ifdef _WIN32
const char sm_separator = '\\';
#else
const char sm_separator = '/';
#endif

// A node's root-relative path, '/'-separated; "" for the root (tree.cpp).
std::string sm_tree_rel(const SmTree& tree, int id);

// A node's full path: the root's, then the names down to id in the platform's separator (tree.cpp).
std::string sm_tree_full(const SmTree& tree, int id);
