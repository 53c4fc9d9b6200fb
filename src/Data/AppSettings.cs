/*
 * Plain settings types with defaults, which AppDatabase serializes as a single JSON object. A
 * property missing from older stored JSON keeps the default set here.
 */
namespace ClockifyTimer.Data;

/// <summary>Order matches SetupWizardWindow.Positions.</summary>
public enum TimerPosition { AboveTray, TopLeft, TopRight, BottomLeft, BottomRight }

public sealed class HotkeySetting
{
    public bool Enabled { get; set; } = true;

    /// <summary>As Avalonia's KeyGesture writes it, e.g. "Ctrl+Alt+N".</summary>
    public string Gesture { get; set; } = "";
}

public sealed class QuickPreset
{
    public string Title { get; set; } = "";
    public int Minutes { get; set; }
}

/// <summary>User preferences, stored as one JSON row by AppDatabase.</summary>
public sealed class AppSettings
{
    public bool SetupComplete { get; set; }
    public string UserId { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string WorkspaceName { get; set; } = "";
    public string DefaultProjectId { get; set; } = "";
    public string DefaultProjectName { get; set; } = "";

    /// <summary>
    /// Newtonsoft writes an enum as its number by default, so the member order of TimerPosition is
    /// part of the stored format.
    /// </summary>
    public TimerPosition TimerPosition { get; set; } = TimerPosition.AboveTray;
    public bool TopMost { get; set; } = true;
    public bool ShowMiniTimer { get; set; } = true;
    public int ToastIntervalMinutes { get; set; } = 30;
    public int IdleMinutes { get; set; } = 5;
    public bool IdleAutoPause { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    public int ReportDefaultDays { get; set; } = 7;
    /// <summary>
    /// Empty by default; because settings load with Replace handling, a stored list replaces this
    /// one instead of being appended to it.
    /// </summary>
    public List<QuickPreset> QuickPresets { get; set; } = new();

    public string LastDescription { get; set; } = "";
    public string LastProjectId { get; set; } = "";
    public string LastProjectName { get; set; } = "";
    public bool LastBillable { get; set; }

    /// <summary>
    /// Each hotkey has its own default gesture; HotkeyGestures.Enabled skips any that are disabled,
    /// blank or unparsable.
    /// </summary>
    public HotkeySetting HotkeyNew { get; set; } = new() { Gesture = "Ctrl+Alt+N" };
    public HotkeySetting HotkeyPause { get; set; } = new() { Gesture = "Ctrl+Alt+P" };
    public HotkeySetting HotkeyResume { get; set; } = new() { Gesture = "Ctrl+Alt+R" };
    public HotkeySetting HotkeyStop { get; set; } = new() { Gesture = "Ctrl+Alt+S" };
    public HotkeySetting HotkeyToggleMini { get; set; } = new() { Gesture = "Ctrl+Alt+M" };
}
