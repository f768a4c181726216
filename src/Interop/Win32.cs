/*
 * Declares the Windows API entry points the program calls directly, and wraps three of them:
 * reading the high-contrast setting, writing a minidump of the running process, and copying a
 * window's pixels into a PNG file. The structs mirror the native layouts field by field, so their
 * field order and types must not change. The two file-writing wrappers catch I/O and access errors
 * (and COM errors in the capture) and report them as false.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;

namespace SpaceMap.Interop;

/// <summary>
/// The few Windows calls the program makes itself: message boxes, crash dumps, window
/// geometry, the high-contrast switch and window captures.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// Right and Bottom are exclusive, so the width is Right - Left.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Size must hold the struct's own size before the call; DefaultScheme is a string pointer the
    /// call fills, and nothing here reads it.
    /// </summary>
    struct HIGHCONTRAST
    {
        public uint Size;
        public uint Flags;
        public nint DefaultScheme;
    }

    struct BITMAPINFOHEADER
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
        // BITMAPINFO's one colour slot, which GetDIBits may write.
        public uint Colors;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBox(nint hwnd, string text, string caption, uint type);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// Milliseconds; MapHost compares it with differences of Environment.TickCount64.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    static extern bool SystemParametersInfo(uint action, uint param, ref HIGHCONTRAST value, uint winIni);

    /// <summary>
    /// The file goes in as a SafeHandle, so the runtime keeps the handle alive for the length of
    /// the call.
    /// </summary>
    [DllImport("dbghelp.dll")]
    static extern bool MiniDumpWriteDump(nint process, uint processId, SafeHandle file, int type,
        nint exception, nint userStream, nint callback);

    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")]
    static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);

    public static bool HighContrastOn()
    {
        // The struct's size goes both into Size and into the uiParam argument, as
        // SystemParametersInfo expects for this query.
        var hc = new HIGHCONTRAST { Size = (uint)Marshal.SizeOf<HIGHCONTRAST>() };
        // SPI_GETHIGHCONTRAST; HCF_HIGHCONTRASTON is bit 0.
        return SystemParametersInfo(0x42, hc.Size, ref hc, 0) && (hc.Flags & 1) != 0;
    }

    /// <summary>A minidump of this process at path; false when it could not be written.</summary>
    public static bool WriteMiniDump(string path)
    {
        try
        {
            // File.Create truncates any existing file at path. Both usings close their handles
            // once the dump call has returned.
            using var file = File.Create(path);
            using var self = Process.GetCurrentProcess();
            // MiniDumpWithDataSegs | MiniDumpWithThreadInfo: the stacks and globals a triage needs.
            return MiniDumpWriteDump(self.Handle, (uint)self.Id, file.SafeFileHandle, 0x1 | 0x1000, 0, 0, 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The window's pixels, as drawn now, written to path as a PNG file.</summary>
    public static bool CaptureWindowPng(nint hwnd, string path)
    {
        // A failed call, or an empty or inverted rectangle, leaves nothing to capture.
        if (!GetWindowRect(hwnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top) return false;
        int width = r.Right - r.Left, height = r.Bottom - r.Top;
        // A memory DC compatible with the screen, with a bitmap of the window's size selected into
        // it, receives PrintWindow's drawing; old keeps the DC's original bitmap so it can be put
        // back before the DC is deleted.
        nint screen = GetDC(0);
        nint dc = CreateCompatibleDC(screen);
        nint bitmap = CreateCompatibleBitmap(screen, width, height);
        nint old = SelectObject(dc, bitmap);
        try
        {
            // PW_RENDERFULLCONTENT: the composition-drawn content WinUI renders comes along.
            if (!PrintWindow(hwnd, dc, 2)) return false;
            // GetDIBits expects the bitmap not to be selected into a DC, so the original bitmap is
            // selected back first.
            SelectObject(dc, old);
            // A negative height asks for rows top down, as the encoder takes them.
            var info = new BITMAPINFOHEADER { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            // Four bytes per pixel at 32 bits: an 800 × 600 window needs 800 × 600 × 4 = 1,920,000
            // bytes.
            var pixels = new byte[width * height * 4];
            // GetDIBits returns the number of rows it copied; anything short of every row counts
            // as a failed capture.
            if (GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref info, 0) != height) return false;
            using var file = File.Create(path);
            // The WinRT encoder is awaited synchronously, so the caller blocks until the PNG has
            // been flushed to the file.
            var encoder = BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream())
                .AsTask().GetAwaiter().GetResult();
            // Bgra8 matches GDI's 32-bit byte order. BitmapAlphaMode.Ignore keeps GDI's unused
            // fourth byte from acting as transparency.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, pixels);
            encoder.FlushAsync().AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException)
        {
            return false;
        }
        finally
        {
            // Runs on every path, including the early returns: it restores the original bitmap,
            // deletes the bitmap and the memory DC, and releases the screen DC.
            SelectObject(dc, old);
            DeleteObject(bitmap);
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }
}
