/*
 * Loads the app icon from the embedded asset on first use, then reuses that one instance.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace ClockifyTimer.UI;

public static class Icons
{
    private static WindowIcon? _app;

    public static WindowIcon App => _app ??= new WindowIcon(AssetLoader.Open(new Uri("avares://ClockifyTimer/Assets/app.png")));
}
