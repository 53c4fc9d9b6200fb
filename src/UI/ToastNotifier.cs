/*
 * Notify may be called from any thread: off the UI thread it posts Show to the dispatcher, so the
 * window is always built on the UI thread. Show creates a new window on every call, with a
 * coloured left stripe chosen by level. It positions the window once it opens and starts a
 * one-shot DispatcherTimer to close it. Each toast is independent, so toasts shown close together
 * overlap at the same spot.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ClockifyTimer.Platform;

namespace ClockifyTimer.UI;

// In-app popup toast: a borderless, non-activating window in the bottom-right
// corner that closes itself after 3.5 seconds.
public sealed class ToastNotifier : INotifier
{
    public void Notify(string title, string text, NotifyLevel level = NotifyLevel.Normal)
    {
        if (Dispatcher.UIThread.CheckAccess())
            Show(title, text, level);
        else
            Dispatcher.UIThread.Post(() => Show(title, text, level));
    }

    private static void Show(string title, string text, NotifyLevel level)
    {
        // Warning and Error get their own accent colour; every other level, Normal included, uses
        // the last one.
        var accentHex = level switch
        {
            NotifyLevel.Warning => "#D9A406",
            NotifyLevel.Error => "#D64545",
            _ => "#3B82F6",
        };
        var accent = Color.Parse(accentHex);

        var window = new Window
        {
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            CanResize = false,
            Width = 320,
            SizeToContent = SizeToContent.Height,
            Background = new SolidColorBrush(Color.Parse("#202024")),
            Icon = Icons.App,
            Content = new Border
            {
                Padding = new Thickness(14, 12),
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(4, 0, 0, 0),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = title,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brushes.White
                        },
                        new TextBlock
                        {
                            Text = text,
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = new SolidColorBrush(Color.Parse("#D0D0D0"))
                        }
                    }
                }
            }
        };

        // Position reads the window's Bounds, so it runs once the window has opened rather than
        // before Show.
        window.Opened += (_, _) => Position(window);
        window.Show();

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        timer.Tick += (_, _) =>
        {
            // Stopped first so the tick runs only once.
            timer.Stop();
            try
            {
                window.Close();
            }
            catch
            {
                // Already gone.
            }
        };
        timer.Start();
    }

    private static void Position(Window window)
    {
        var screen = window.Screens.Primary ?? window.Screens.All.FirstOrDefault();
        if (screen == null) return;
        var a = screen.WorkingArea;
        var scale = screen.Scaling;
        // Bounds are in device-independent units, while Position is in physical pixels, hence the
        // scaling. A 320-wide toast at scale 1.5 is 480 px wide with an 18 px margin. In a
        // 1920-wide working area at X 0, it lands at X = 1920 − 480 − 18 = 1422.
        var w = (int)(window.Bounds.Width * scale);
        var h = (int)(window.Bounds.Height * scale);
        var margin = (int)(12 * scale);

        window.Position = new PixelPoint(
            a.X + a.Width - w - margin,
            a.Y + a.Height - h - margin);
    }
}
