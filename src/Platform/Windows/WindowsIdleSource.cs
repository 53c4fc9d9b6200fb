using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ClockifyTimer.Platform.Windows;

/// <summary>Idle time from GetLastInputInfo.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsIdleSource : IIdleSource
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public TimeSpan GetIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both are 32-bit tick counts, so the difference is right across the wrap-around.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }
}
