/*
 * Edge-triggered idle detector driven by outside calls to Poll. Each poll compares the platform
 * idle time with ThresholdMinutes and raises an event only when the idle flag flips. Setting
 * Enabled resets the flag, and a threshold of zero or less stops polling from doing anything.
 */
using ClockifyTimer.Platform;

namespace ClockifyTimer.Services;

/// <summary>Raises IdleReached once when input stops for the threshold, ActivityResumed when it comes back.</summary>
public sealed class IdleMonitor
{
    private readonly IIdleSource _source;
    private bool _idle;
    private bool _enabled;

    public IdleMonitor(IIdleSource source)
    {
        _source = source;
    }

    public int ThresholdMinutes { get; set; }

    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; _idle = false; }
    }

    public event EventHandler? IdleReached;
    public event EventHandler? ActivityResumed;

    public void Poll()
    {
        if (!_enabled || ThresholdMinutes <= 0) return;
        var idleFor = _source.GetIdleTime();
        var threshold = TimeSpan.FromMinutes(ThresholdMinutes);
        // With a 5-minute threshold, polls that see 4, 6 and 7 minutes raise IdleReached once, on
        // the 6.
        if (!_idle && idleFor >= threshold)
        {
            _idle = true;
            IdleReached?.Invoke(this, EventArgs.Empty);
        }
        else if (_idle && idleFor < threshold)
        {
            _idle = false;
            ActivityResumed?.Invoke(this, EventArgs.Empty);
        }
    }
}
