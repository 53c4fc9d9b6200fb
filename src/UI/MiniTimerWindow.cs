/*
 * Shows the timer in a small, dark, borderless window fixed to a corner of the primary screen. It
 * holds no timer logic of its own. Button clicks and right-clicks are raised again as events for
 * the owner to handle. The owner pushes the state, description and today's total in through
 * UpdateState. Placement is worked out again on every size change, and on ApplyPosition while the
 * window is visible, using the screen's scaling to turn layout size into device pixels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ClockifyTimer.Data;
using ClockifyTimer.Services;

namespace ClockifyTimer.UI;

/// <summary>Small borderless window with the timer's state, today's time and Run/Pause/Stop.</summary>
public sealed class MiniTimerWindow : Window
{
    private readonly TextBlock _state = new() { FontWeight = FontWeight.Bold, Foreground = Brushes.White };
    private readonly TextBlock _description = new() { Foreground = new SolidColorBrush(Color.Parse("#D0D0D0")), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _today = new() { FontSize = 20, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _run = new() { Content = "▶", Width = 36 };
    private readonly Button _pause = new() { Content = "❚❚", Width = 36 };
    private readonly Button _stop = new() { Content = "■", Width = 36 };
    private TimerPosition _position;

    public event EventHandler? RunClicked;
    public event EventHandler? PauseClicked;
    public event EventHandler? StopClicked;
    public event EventHandler? MenuRequested;

    public MiniTimerWindow()
    {
        Title = "ClockifyTimer";
        Icon = Icons.App;
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        CanResize = false;
        Width = 280;
        SizeToContent = SizeToContent.Height;
        Background = new SolidColorBrush(Color.Parse("#202024"));
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;

        _run.Click += (_, _) => RunClicked?.Invoke(this, EventArgs.Empty);
        _pause.Click += (_, _) => PauseClicked?.Invoke(this, EventArgs.Empty);
        _stop.Click += (_, _) => StopClicked?.Invoke(this, EventArgs.Empty);
        PointerPressed += (_, e) =>
        {
            // Only a right-button press raises MenuRequested; other presses do nothing here.
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed) MenuRequested?.Invoke(this, EventArgs.Empty);
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { _run, _pause, _stop } };
        var bottom = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        // The buttons are docked right before _today is added, so _today, as the last child, fills
        // the width that is left.
        bottom.Children.Add(_today);
        Content = new StackPanel { Margin = new Thickness(10, 8), Spacing = 2, Children = { _state, _description, bottom } };

        // The size is known only after layout, and changes with the content.
        SizeChanged += (_, _) => Place();
        UpdateState(TimerState.Idle, "", TimeSpan.Zero);
    }

    /// <summary>Puts the window in that corner of the primary screen's working area.</summary>
    public void ApplyPosition(TimerPosition position, bool topMost)
    {
        _position = position;
        Topmost = topMost;
        // While hidden, the new corner is applied by the SizeChanged handler once the window is
        // laid out.
        if (IsVisible) Place();
    }

    public void UpdateState(TimerState state, string description, TimeSpan today)
    {
        _state.Text = state switch
        {
            TimerState.Running => "● Running",
            TimerState.Paused => "❚❚ Paused",
            _ => "Idle",
        };
        _description.Text = state == TimerState.Idle ? "No timer — right-click for the menu" : description;
        _today.Text = state == TimerState.Idle ? "—" : ReportBuilder.FormatDuration(today) + " today";
        // Run stays enabled while Paused and while Idle, so it can both resume and start. Pause
        // needs a running timer, and Stop needs any state other than Idle.
        _run.IsEnabled = state != TimerState.Running;
        _pause.IsEnabled = state == TimerState.Running;
        _stop.IsEnabled = state != TimerState.Idle;
    }

    private void Place()
    {
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;
        var area = screen.WorkingArea;
        // Bounds is in device-independent units, but WorkingArea and Position are in pixels, so
        // sizes are multiplied by the scaling. At 150% the 280-unit-wide window takes 420 pixels.
        var w = (int)(Bounds.Width * screen.Scaling);
        var h = (int)(Bounds.Height * screen.Scaling);
        var margin = (int)(12 * screen.Scaling);
        // Left and top sit 12 scaled units in from the working area's edges. Right and bottom also
        // subtract the window's size, so its far edge keeps the same margin.
        int left = area.X + margin, right = area.Right - w - margin;
        int top = area.Y + margin, bottom = area.Bottom - h - margin;
        Position = _position switch
        {
            TimerPosition.TopLeft => new PixelPoint(left, top),
            TimerPosition.TopRight => new PixelPoint(right, top),
            TimerPosition.BottomLeft => new PixelPoint(left, bottom),
            TimerPosition.BottomRight => new PixelPoint(right, bottom),
            // Above the tray: bottom-right, clear of the toasts that stack there.
            _ => new PixelPoint(right, bottom - 100 * (int)screen.Scaling),
        };
    }
}
