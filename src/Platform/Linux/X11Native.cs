/*
 * The Xlib and XScreenSaver entry points and constants that the Linux hotkey and idle services
 * call through P/Invoke. The libraries are named by their versioned sonames. A missing library
 * shows up as DllNotFoundException on the first call, and both services catch it.
 */
using System.Runtime.InteropServices;

namespace ClockifyTimer.Platform.Linux;

// The Xlib and XScreenSaver calls the Linux services use (64-bit layouts).
internal static class X11Native
{
    private const string Lib = "libX11.so.6";

    public const int KeyPress = 2;
    public const int BadAccess = 10;
    /// <summary>
    /// Bit masks as defined by X; in the hotkey service LockMask is CapsLock, Mod2 NumLock, Mod1
    /// Alt and Mod4 Meta.
    /// </summary>
    public const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;

    [DllImport(Lib)] public static extern nint XOpenDisplay(nint name);
    [DllImport(Lib)] public static extern int XCloseDisplay(nint display);
    [DllImport(Lib)] public static extern nint XDefaultRootWindow(nint display);
    /// <summary>
    /// Takes a keysym name such as "a" or "F5"; an unknown name gives 0 (NoSymbol).
    /// </summary>
    [DllImport(Lib)] public static extern nuint XStringToKeysym(string name);
    /// <summary>
    /// Returns 0 when the keysym has no keycode in the current keyboard map.
    /// </summary>
    [DllImport(Lib)] public static extern byte XKeysymToKeycode(nint display, nuint keysym);
    [DllImport(Lib)] public static extern int XGrabKey(nint display, int keycode, uint modifiers, nint window,
        bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(Lib)] public static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint window);
    [DllImport(Lib)] public static extern int XSync(nint display, bool discard);
    [DllImport(Lib)] public static extern int XPending(nint display);
    [DllImport(Lib)] public static extern int XNextEvent(nint display, nint eventReturn);
    [DllImport(Lib)] public static extern nint XSetErrorHandler(nint handler);

    public delegate int ErrorHandler(nint display, nint errorEvent);

    /// <summary>
    /// The field order and the pointer-sized nint and nuint fields follow the C struct, so Idle
    /// lands at the right offset; Idle holds the milliseconds since the last input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct XScreenSaverInfo
    {
        public nint Window;
        public int State;
        public int Kind;
        public nuint TilOrSince;
        public nuint Idle;
        public nuint EventMask;
    }

    [DllImport("libXss.so.1")] public static extern bool XScreenSaverQueryExtension(nint display, out int eventBase, out int errorBase);
    [DllImport("libXss.so.1")] public static extern int XScreenSaverQueryInfo(nint display, nint drawable, ref XScreenSaverInfo info);
}
