// The runtime: start-up, the log file, the version and the per-thread last error.
#include "internal.h"

#include <chrono>
#include <cstdio>
#include <cstring>
#include <ctime>
#include <mutex>

#ifdef _WIN32
#include <windows.h>
#endif

namespace
{
thread_local std::string lastError;
std::mutex logLock;
FILE* logFile = nullptr;
int logLevel = SM_LOG_INFO;
uint32_t gfxFlags = 0;
const char* levelNames[] = {"debug", "info", "warn", "error"};
}

int sm_fail(int code, const std::string& message)
{
    lastError = message;
    return code;
}

int sm_fill(char* buf, size_t cap, const std::string& text)
{
    if (buf != nullptr && cap > 0) sm_copy(buf, cap, text);
    return (int)text.size();
}

void sm_copy(char* dst, size_t cap, const std::string& text)
{
    size_t n = text.size() < cap ? text.size() : cap - 1;
    // Never end inside a multi-byte character: back off over continuation bytes.
    while (n > 0 && n < text.size() && ((unsigned char)text[n] & 0xC0) == 0x80) n--;
    memcpy(dst, text.data(), n);
    dst[n] = 0;
}

struct tm sm_local_time(time_t t)
{
    struct tm local;
#ifdef _WIN32
    localtime_s(&local, &t);
#else
    localtime_r(&t, &local);
#endif
    return local;
}

#ifdef _WIN32
std::wstring sm_wide(const std::string& text)
{
    std::wstring w(text.size() + 1, L'\0');
    int n = MultiByteToWideChar(CP_UTF8, 0, text.c_str(), -1, &w[0], (int)w.size());
    w.resize(n > 0 ? n - 1 : 0);
    return w;
}

std::string sm_utf8(const wchar_t* text)
{
    int n = WideCharToMultiByte(CP_UTF8, 0, text, -1, nullptr, 0, nullptr, nullptr);
    std::string s(n, '\0');
    WideCharToMultiByte(CP_UTF8, 0, text, -1, &s[0], n, nullptr, nullptr);
    s.resize(n > 0 ? n - 1 : 0);
    return s;
}

std::string sm_win_error(unsigned long code)
{
    wchar_t text[512];
    DWORD n = FormatMessageW(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, nullptr,
        code, 0, text, 512, nullptr);
    while (n > 0 && (text[n - 1] == L'\r' || text[n - 1] == L'\n' || text[n - 1] == L'.')) text[--n] = 0;
    return n > 0 ? sm_utf8(text) : "error " + std::to_string(code);
}
#endif

uint32_t sm_gfx_flags()
{
    return gfxFlags;
}

extern "C" {

SM_API int sm_init(const SmInitOptions* options)
{
    if (options == nullptr) return sm_fail(SM_E_INVALID_ARGUMENT, "sm_init: no options");
    if (options->AbiVersion != SM_ABI_VERSION)
        return sm_fail(SM_E_UNSUPPORTED, "sm_init: ABI " + std::to_string(options->AbiVersion) +
            " requested, this core speaks ABI " + std::to_string(SM_ABI_VERSION));
    std::lock_guard<std::mutex> hold(logLock);
    if (logFile != nullptr) { fclose(logFile); logFile = nullptr; }
    if (options->LogFile != nullptr && options->LogFile[0] != 0)
    {
#ifdef _WIN32
        // The path is UTF-8; Windows opens it through its UTF-16 form.
        logFile = _wfopen(sm_wide(options->LogFile).c_str(), L"a");
#else
        logFile = fopen(options->LogFile, "a");
#endif
        if (logFile == nullptr)
            return sm_fail(SM_E_IO, std::string("sm_init: cannot open the log ") + options->LogFile);
    }
    logLevel = options->LogLevel;
    gfxFlags = options->GfxFlags;
    return SM_OK;
}

SM_API void sm_shutdown(void)
{
    std::lock_guard<std::mutex> hold(logLock);
    if (logFile != nullptr) { fclose(logFile); logFile = nullptr; }
}

SM_API uint32_t sm_version(void)
{
    return 1u << 16 | 0u << 8 | 0u;
}

SM_API void sm_log(int level, const char* message)
{
    if (message == nullptr || level < logLevel || level < SM_LOG_DEBUG || level > SM_LOG_ERROR) return;
    auto now = std::chrono::system_clock::now();
    auto ms = std::chrono::duration_cast<std::chrono::milliseconds>(now.time_since_epoch()).count() % 1000;
    time_t t = std::chrono::system_clock::to_time_t(now);
    struct tm local = sm_local_time(t);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &local);
    std::lock_guard<std::mutex> hold(logLock);
    if (logFile == nullptr) return;
    fprintf(logFile, "%s.%03d %-5s %s\n", stamp, (int)ms, levelNames[level], message);
    fflush(logFile);
}

SM_API const char* sm_last_error(void)
{
    return lastError.c_str();
}

}
