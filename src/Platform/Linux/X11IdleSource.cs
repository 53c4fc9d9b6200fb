using static ClockifyTimer.Platform.Linux.X11Native;

namespace ClockifyTimer.Platform.Linux;

/// <summary>Idle time from X's MIT-SCREEN-SAVER extension (libXss), on a display connection of its own.</summary>
internal sealed class X11IdleSource : IIdleSource
{
    private nint _display;
    private bool _unavailable;

    public TimeSpan GetIdleTime()
    {
        if (_unavailable) return TimeSpan.Zero;
        try
        {
            if (_display == 0)
            {
                _display = XOpenDisplay(0);
                if (_display == 0 || !XScreenSaverQueryExtension(_display, out _, out _))
                {
                    // No X display or no extension: never idle, so nothing is paused.
                    _unavailable = true;
                    return TimeSpan.Zero;
                }
            }
            var info = new XScreenSaverInfo();
            XScreenSaverQueryInfo(_display, XDefaultRootWindow(_display), ref info);
            return TimeSpan.FromMilliseconds(info.Idle);
        }
        catch (DllNotFoundException)
        {
            _unavailable = true;
            return TimeSpan.Zero;
        }
    }
}
