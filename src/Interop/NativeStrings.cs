using System.Runtime.InteropServices;
using System.Text;

namespace SpaceMap.Interop;

/// <summary>
/// UTF-8 across the boundary: zero-terminated copies going in, fixed buffers and lent buffers
/// coming back.
/// </summary>
internal static unsafe class NativeStrings
{
    public static byte[] Utf8Z(string s)
    {
        var bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
        return bytes;
    }

    /// <summary>A fixed struct buffer: the UTF-8 up to its first NUL, or all cap bytes.</summary>
    public static string Fixed(byte* p, int cap)
    {
        var n = 0;
        while (n < cap && p[n] != 0) n++;
        return Encoding.UTF8.GetString(p, n);
    }

    public static string FromUtf8(byte* p) => p == null ? "" : Marshal.PtrToStringUTF8((nint)p) ?? "";

    /// <summary>
    /// Lends a buffer to a native fill call, which returns the text's full length (or a negative
    /// error, read as ""); a length that did not fit is asked for again in a buffer that fits.
    /// </summary>
    public static string Call(Func<nint, int, int> fill)
    {
        var size = 256;
        while (true)
        {
            var buffer = new byte[size];
            int n;
            fixed (byte* p = buffer) n = fill((nint)p, size);
            if (n < 0) return "";
            if (n < size) return Encoding.UTF8.GetString(buffer, 0, n);
            size = n + 1;
        }
    }

    /// <summary>The core's last error text on this thread.</summary>
    public static string LastError() => FromUtf8(Native.LastError());
}
