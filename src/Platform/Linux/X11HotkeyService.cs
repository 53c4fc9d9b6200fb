/*
 * Grabs the configured hotkeys on the X root window through a display connection of its own,
 * opened on the first Register, and watches for presses on a background thread. Register first
 * drops all earlier grabs, then grabs each enabled gesture and returns the text of those another
 * client already holds. The Listen thread polls every 40 ms under _gate, the same lock that
 * Register, UnregisterAll and Dispose take, so Xlib calls on the shared display never overlap.
 * Matching presses are posted to the UI thread as HotkeyPressed, and Dispose stops the thread
 * before closing the display.
 */
using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Threading;
using ClockifyTimer.Data;
using static ClockifyTimer.Platform.Linux.X11Native;

namespace ClockifyTimer.Platform.Linux;

/// <summary>
/// Global hotkeys with XGrabKey on the root window, on a display connection of its own that a
/// background thread polls. A grab that another client holds fails with BadAccess: "in use".
/// </summary>
internal sealed class X11HotkeyService : IHotkeyService
{
    // NumLock and CapsLock must not stop a hotkey, so each grab is made with every mix of them.
    private static readonly uint[] LockVariants = [0, LockMask, Mod2Mask, LockMask | Mod2Mask];
    /// <summary>
    /// Only these modifiers are compared when matching a press, so lock bits in the event state do
    /// not count.
    /// </summary>
    private const uint RelevantMods = ShiftMask | ControlMask | Mod1Mask | Mod4Mask;

    private readonly object _gate = new();
    /// <summary>
    /// Holds one entry per successful grab and is used both to match presses and to release the
    /// grabs later.
    /// </summary>
    private readonly List<(int KeyCode, uint Mods, HotkeyAction Action)> _grabs = [];
    /// <summary>
    /// Held in a field so the delegate handed to Xlib as a function pointer is not collected while
    /// the handler is installed.
    /// </summary>
    private readonly ErrorHandler _onError;
    private nint _display;
    private nint _root;
    /// <summary>
    /// Set by OnError during Grab and read once XSync has returned.
    /// </summary>
    private bool _accessDenied;
    private Thread? _thread;
    /// <summary>
    /// Volatile so Listen sees the flag from Dispose without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    public X11HotkeyService()
    {
        _onError = OnError;
    }

    public event EventHandler<HotkeyAction>? HotkeyPressed;

    public IReadOnlyList<string> Register(AppSettings settings)
    {
        var unavailable = new List<string>();
        lock (_gate)
        {
            UngrabAll();
            // If libX11 or the display is missing, nothing is grabbed and nothing is reported as
            // unavailable.
            if (!Open()) return unavailable;
            foreach (var (action, text, gesture) in HotkeyGestures.Enabled(settings))
            {
                var keyCode = KeyCode(gesture.Key);
                // A key with no keysym name or no keycode is skipped and not reported.
                if (keyCode == 0) continue;
                var mods = Modifiers(gesture.KeyModifiers);
                if (Grab(keyCode, mods)) _grabs.Add((keyCode, mods, action));
                else unavailable.Add(text);
            }
        }
        return unavailable;
    }

    public void UnregisterAll()
    {
        lock (_gate) UngrabAll();
    }

    public void Dispose()
    {
        _disposed = true;
        // Waiting for the thread means the display is never closed while Listen is still polling
        // it.
        _thread?.Join();
        lock (_gate)
        {
            UngrabAll();
            if (_display != 0) XCloseDisplay(_display);
            _display = 0;
        }
    }

    private bool Open()
    {
        if (_display != 0) return true;
        // A missing libX11 means no hotkeys instead of a crash.
        try { _display = XOpenDisplay(0); }
        catch (DllNotFoundException) { return false; }
        if (_display == 0) return false;
        _root = XDefaultRootWindow(_display);
        // The thread starts only once, because later calls return early while the display is open.
        _thread = new Thread(Listen) { IsBackground = true, Name = "X11 hotkeys" };
        _thread.Start();
        return true;
    }

    private bool Grab(int keyCode, uint mods)
    {
        // Errors come back asynchronously: catch them with our own handler until XSync returns.
        var previous = XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(_onError));
        // Cleared before the grabs so a BadAccess from an earlier hotkey is not counted against
        // this one.
        _accessDenied = false;
        foreach (var variant in LockVariants)
        {
            // Four grabs per hotkey, one for each lock mix; both pointer and keyboard modes are 1,
            // GrabModeAsync, so input is not frozen.
            XGrabKey(_display, keyCode, mods | variant, _root, false, 1, 1);
        }
        // XSync waits for the server's replies, so any BadAccess is delivered while this handler
        // is still installed.
        XSync(_display, false);
        XSetErrorHandler(previous);
        if (!_accessDenied) return true;
        // If any variant failed, all four are released so no partial grab is left behind.
        foreach (var variant in LockVariants) XUngrabKey(_display, keyCode, mods | variant, _root);
        XSync(_display, false);
        return false;
    }

    private void UngrabAll()
    {
        if (_display == 0) return;
        foreach (var (keyCode, mods, _) in _grabs)
        {
            foreach (var variant in LockVariants) XUngrabKey(_display, keyCode, mods | variant, _root);
        }
        _grabs.Clear();
        XSync(_display, false);
    }

    private int OnError(nint display, nint errorEvent)
    {
        // XErrorEvent: int type; Display* display; ulong resourceid; ulong serial; uchar error_code.
        if (display == _display && Marshal.ReadByte(errorEvent, 32) == BadAccess) _accessDenied = true;
        // Xlib ignores the return value of an error handler.
        return 0;
    }

    private void Listen()
    {
        // 192 bytes holds the XEvent union, which is 24 longs on 64-bit.
        var ev = Marshal.AllocHGlobal(192); // sizeof(XEvent)
        try
        {
            while (!_disposed)
            {
                lock (_gate)
                {
                    while (_display != 0 && XPending(_display) > 0)
                    {
                        XNextEvent(_display, ev);
                        // Only KeyPress is handled; every other event is just drained from the
                        // queue.
                        if (Marshal.ReadInt32(ev) != KeyPress) continue;
                        // XKeyEvent: state at offset 80, keycode at 84.
                        var state = (uint)Marshal.ReadInt32(ev, 80) & RelevantMods;
                        var keyCode = Marshal.ReadInt32(ev, 84);
                        // Masking the state with RelevantMods strips NumLock and CapsLock, so a
                        // press under any lock mix matches the single stored grab.
                        foreach (var grab in _grabs.Where(g => g.KeyCode == keyCode && g.Mods == state))
                        {
                            // Posting runs handlers on the UI thread and keeps them out of this
                            // thread, which is still holding _gate.
                            Dispatcher.UIThread.Post(() => HotkeyPressed?.Invoke(this, grab.Action));
                        }
                    }
                }
                // Sleeping outside the lock lets Register and Dispose run between polls.
                Thread.Sleep(40);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ev);
        }
    }

    private int KeyCode(Key key)
    {
        var (ascii, fKey) = HotkeyGestures.Describe(key);
        // Letters become lowercase keysym names, digits stay as they are, and F-keys become names
        // such as "F5"; e.g. Key.N gives "n".
        var name = ascii is { } c ? char.ToLowerInvariant(c).ToString() : fKey is { } f ? "F" + f : null;
        // Yields 0 when the name has no keysym or the keysym has no keycode on the current
        // keyboard.
        return name is null ? 0 : XKeysymToKeycode(_display, XStringToKeysym(name));
    }

    /// <summary>
    /// Alt is mapped to Mod1 and Meta to Mod4.
    /// </summary>
    private static uint Modifiers(KeyModifiers m) =>
        (m.HasFlag(KeyModifiers.Control) ? ControlMask : 0) | (m.HasFlag(KeyModifiers.Alt) ? Mod1Mask : 0) |
        (m.HasFlag(KeyModifiers.Shift) ? ShiftMask : 0) | (m.HasFlag(KeyModifiers.Meta) ? Mod4Mask : 0);
}
