using ClockifyTimer.Platform;

namespace ClockifyTimer.Services;

/// <summary>Shows MessageProvider's text once per interval while it has one.</summary>
public sealed class ToastScheduler
{
    private readonly INotifier _notifier;
    private TimeSpan _interval;
    private DateTime? _due;

    public ToastScheduler(INotifier notifier)
    {
        _notifier = notifier;
    }

    /// <summary>Null while there is nothing to remind about.</summary>
    public Func<string?>? MessageProvider { get; set; }

    /// <summary>0 turns the reminders off.</summary>
    public void Configure(int intervalMinutes)
    {
        _interval = TimeSpan.FromMinutes(Math.Max(0, intervalMinutes));
        _due = null;
    }

    public void MaybeNotify(DateTime utcNow)
    {
        var message = _interval > TimeSpan.Zero ? MessageProvider?.Invoke() : null;
        if (message is null)
        {
            _due = null;
            return;
        }
        if (_due is null)
        {
            _due = utcNow + _interval;
        }
        else if (utcNow >= _due)
        {
            _notifier.Notify("Reminder", message);
            _due = utcNow + _interval;
        }
    }
}
