/*
 * Registers global hotkeys through Win32 on a background thread of its own, because WM_HOTKEY
 * reaches only the message queue of the thread that registered the key. Register first tears down
 * any earlier thread, then starts a new one and blocks until that thread reports which gestures
 * failed to register. The thread then pumps messages and posts each matching hotkey to the
 * Avalonia UI thread as HotkeyPressed. UnregisterAll ends the loop with WM_QUIT, and the thread
 * releases its registrations before it exits.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Input;
using Avalonia.Threading;
using ClockifyTimer.Data;

namespace ClockifyTimer.Platform.Windows;

/// <summary>
/// Global hotkeys with RegisterHotKey. WM_HOTKEY goes to the registering thread's queue, so a
/// thread of its own registers them and runs the message loop; a failed registration = in use.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsHotkeyService : IHotkeyService
{
    private const uint WM_HOTKEY = 0x0312, WM_QUIT = 0x0012;
    /// <summary>
    /// These are the modifier flags for RegisterHotKey. MOD_NOREPEAT is added to every
    /// registration, so holding the keys down gives one press rather than a stream of them.
    /// </summary>
    private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// Mirrors the Win32 MSG layout field by field; only Message and WParam, which carries the
    /// hotkey id, are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg msg, nint hWnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nuint wParam, nint lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private Thread? _thread;
    private uint _threadId;

    public event EventHandler<HotkeyAction>? HotkeyPressed;

    public IReadOnlyList<string> Register(AppSettings settings)
    {
        UnregisterAll();
        var hotkeys = HotkeyGestures.Enabled(settings).ToList();
        var registered = new TaskCompletionSource<List<string>>();
        _thread = new Thread(() => Run(hotkeys, registered)) { IsBackground = true, Name = "Hotkeys" };
        _thread.Start();
        // Blocks the caller until the hotkey thread has tried every registration. The list holds
        // the display text of each gesture that RegisterHotKey refused.
        return registered.Task.Result;
    }

    public void UnregisterAll()
    {
        if (_thread is null) return;
        // WM_QUIT makes GetMessage return 0, which ends Run's loop; Join then waits until the
        // thread has unregistered its ids.
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        _thread.Join();
        _thread = null;
    }

    public void Dispose() => UnregisterAll();

    private void Run(List<(HotkeyAction Action, string Text, KeyGesture Gesture)> hotkeys,
        TaskCompletionSource<List<string>> registered)
    {
        _threadId = GetCurrentThreadId();
        PeekMessage(out _, 0, 0, 0, 0); // creates the thread's queue, so UnregisterAll's WM_QUIT can't be lost
        var unavailable = new List<string>();
        var ids = new Dictionary<int, HotkeyAction>();
        foreach (var (action, text, gesture) in hotkeys)
        {
            var vk = VirtualKey(gesture.Key);
            if (vk == 0) continue;
            // Ids run 1, 2, 3 and so on, in order of success. A failed registration does not use
            // up an id, so the next gesture gets the same number.
            var id = ids.Count + 1;
            if (RegisterHotKey(0, id, Modifiers(gesture.KeyModifiers) | MOD_NOREPEAT, vk)) ids[id] = action;
            else unavailable.Add(text);
        }
        registered.SetResult(unavailable);

        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            if (msg.Message == WM_HOTKEY && ids.TryGetValue((int)msg.WParam, out var action))
            {
                Dispatcher.UIThread.Post(() => HotkeyPressed?.Invoke(this, action));
            }
        }
        foreach (var id in ids.Keys) UnregisterHotKey(0, id);
    }

    private static uint VirtualKey(Key key)
    {
        var (ascii, fKey) = HotkeyGestures.Describe(key);
        return ascii is { } c ? c : fKey is { } f ? (uint)(0x6F + f) : 0; // VK_F1 = 0x70
    }

    private static uint Modifiers(KeyModifiers m) =>
        (m.HasFlag(KeyModifiers.Control) ? MOD_CONTROL : 0) | (m.HasFlag(KeyModifiers.Alt) ? MOD_ALT : 0) |
        (m.HasFlag(KeyModifiers.Shift) ? MOD_SHIFT : 0) | (m.HasFlag(KeyModifiers.Meta) ? MOD_WIN : 0);
}
