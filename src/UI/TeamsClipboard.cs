/*
 * CopyAsync picks its path by platform. On Windows it wraps the HTML in a CF_HTML envelope and
 * writes both formats synchronously through user32 and kernel32, with nothing awaited. Elsewhere
 * it needs the owner's TopLevel clipboard and does nothing if there is none. The Windows path
 * opens the clipboard with a short retry, empties it, then hands each format over as a moveable
 * global memory block. A failed allocation, lock or hand-over drops that format, and a clipboard
 * that cannot be opened drops both.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace ClockifyTimer.UI;

// Dual-format clipboard for pasting into Teams: CF_HTML alongside
// CF_UNICODETEXT so every paste target gets something readable. On Windows
// both formats are written as exact bytes through the Win32 clipboard. Other
// platforms use Avalonia's clipboard with the text flavor, plus HTML on macOS.
public static class TeamsClipboard
{
    /// <summary>
    /// owner is used only off Windows, to reach its window's clipboard.
    /// </summary>
    public static async Task CopyAsync(Visual owner, string html, string plainText)
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsClipboard.SetHtmlAndText(BuildCfHtml(html), plainText);
            return;
        }

        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        if (clipboard == null) return;
        var item = new DataTransferItem();
        item.SetText(plainText);
        if (OperatingSystem.IsMacOS())
            item.Set(DataFormat.CreateStringPlatformFormat("public.html"), html);
        var transfer = new DataTransfer();
        transfer.Add(item);
        await clipboard.SetDataAsync(transfer);
    }

    // CF_HTML v0.9: byte-counted header (fixed 10-digit offsets), HTML
    // fragment markers so paste targets that honor them keep exactly the
    // fragment.
    private static string BuildCfHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
        // Every offset is padded to 10 digits, so the header has the same byte length with zeros
        // as with the real values. That lets its length serve as StartHTML before the other
        // offsets are known.
        var startHtml = Encoding.UTF8.GetByteCount(string.Format(header, 0, 0, 0, 0));
        var startFragment = startHtml + Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        // Offsets are UTF-8 byte counts, not character counts. The fragment "<b>é</b>" is 8
        // characters but 9 bytes, so EndFragment is StartFragment plus 9.
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
        // The arguments follow the placeholder order in the header: StartHTML, EndHTML,
        // StartFragment, EndFragment.
        return string.Format(header, startHtml, endHtml, startFragment, endFragment)
            + "<html><body><!--StartFragment-->" + fragment
            + "<!--EndFragment--></body></html>";
    }

    [SupportedOSPlatform("windows")]
    private static class WindowsClipboard
    {
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(nint hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetClipboardData(uint format, nint hMem);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string format);
        [DllImport("kernel32.dll")]
        private static extern nint GlobalAlloc(uint flags, nuint bytes);
        [DllImport("kernel32.dll")]
        private static extern nint GlobalLock(nint hMem);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(nint hMem);
        [DllImport("kernel32.dll")]
        private static extern nint GlobalFree(nint hMem);

        public static void SetHtmlAndText(string cfHtml, string text)
        {
            if (!OpenWithRetry()) return; // another app holds the clipboard open
            try
            {
                // Clears whatever formats an earlier copy left, so only these two remain on the
                // clipboard.
                EmptyClipboard();
                // NUL-terminated so readers expecting a terminator don't read trailing junk.
                SetBytes(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));
                // Returns 0 on failure. In that case only the plain text is placed on the
                // clipboard.
                var htmlFormat = RegisterClipboardFormat("HTML Format");
                // The trailing NUL lies after EndHTML, so it does not shift any offset in the
                // header.
                if (htmlFormat != 0) SetBytes(htmlFormat, Encoding.UTF8.GetBytes(cfHtml + "\0"));
            }
            finally
            {
                CloseClipboard();
            }
        }

        private static void SetBytes(uint format, byte[] bytes)
        {
            // Sized to the exact byte count, terminator included.
            var hMem = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
            if (hMem == nint.Zero) return;
            var ptr = GlobalLock(hMem);
            if (ptr == nint.Zero)
            {
                // The clipboard never received this block, so it is freed here.
                GlobalFree(hMem);
                return;
            }
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
            }
            finally
            {
                GlobalUnlock(hMem);
            }
            if (SetClipboardData(format, hMem) == nint.Zero) GlobalFree(hMem); // on success ownership passes to the OS
        }

        private static bool OpenWithRetry()
        {
            // Up to 10 attempts, sleeping 30 ms after each failure, so it waits at most about 300
            // ms before giving up.
            for (var i = 0; i < 10; i++)
            {
                if (OpenClipboard(nint.Zero)) return true;
                Thread.Sleep(30);
            }
            return false;
        }
    }
}
