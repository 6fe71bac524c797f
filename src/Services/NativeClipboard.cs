using System.Runtime.InteropServices;
using System.Text;

namespace RenvoNex.Services;

/// <summary>
/// The Windows clipboard through user32, usable from any thread and free of WPF types. Every call
/// opens and closes the clipboard itself; SetText and SetFiles throw when it cannot be opened.
/// </summary>
public static class NativeClipboard
{
    private const uint CfUnicodeText = 13;
    private const uint CfHdrop = 15;
    private const uint GmemMoveable = 0x0002;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>Changes whenever any program writes the clipboard; 0 when it cannot be read.</summary>
    public static uint Sequence()
    {
        try { return GetClipboardSequenceNumber(); }
        catch { return 0; }
    }

    public static void SetText(string text) =>
        SetData(CfUnicodeText, Encoding.Unicode.GetBytes((text ?? string.Empty) + "\0"));

    /// <summary>Unicode text on the clipboard, or null when there is none or it cannot be read.</summary>
    public static string? TryReadText()
    {
        try
        {
            if (!IsClipboardFormatAvailable(CfUnicodeText) || !Open())
                return null;
            try
            {
                var handle = GetClipboardData(CfUnicodeText);
                if (handle == 0) return null;
                var ptr = GlobalLock(handle);
                if (ptr == 0) return null;
                try { return Marshal.PtrToStringUni(ptr); }
                finally { GlobalUnlock(handle); }
            }
            finally { CloseClipboard(); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Puts files and folders on the clipboard as a CF_HDROP list, as Explorer's Copy does, so a
    /// Paste there copies them.
    /// </summary>
    public static void SetFiles(IEnumerable<string> paths)
    {
        // DROPFILES: pFiles (offset of the list), pt.x, pt.y, fNC, fWide; then the wide-char
        // paths, each ending in a null, and one more null to end the list.
        const int headerSize = 20;
        var list = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var data = new byte[headerSize + list.Length];
        BitConverter.GetBytes(headerSize).CopyTo(data, 0);
        BitConverter.GetBytes(1).CopyTo(data, 16);
        list.CopyTo(data, headerSize);
        SetData(CfHdrop, data);
    }

    private static void SetData(uint format, byte[] data)
    {
        var mem = GlobalAlloc(GmemMoveable, (nuint)data.Length);
        if (mem == 0) throw new OutOfMemoryException("Clipboard memory could not be allocated.");
        var ptr = GlobalLock(mem);
        Marshal.Copy(data, 0, ptr, data.Length);
        GlobalUnlock(mem);

        if (!Open())
        {
            GlobalFree(mem);
            throw new InvalidOperationException("The clipboard is in use by another program.");
        }
        try
        {
            EmptyClipboard();
            // Once SetClipboardData succeeds the system owns the memory; only a failure frees it.
            if (SetClipboardData(format, mem) == 0)
            {
                GlobalFree(mem);
                throw new InvalidOperationException("The clipboard refused the data.");
            }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Another program may hold the clipboard for a moment, so opening is retried.</summary>
    private static bool Open()
    {
        for (var i = 0; i < 10; i++)
        {
            if (OpenClipboard(0)) return true;
            Thread.Sleep(20);
        }
        return false;
    }
}
