/*
 * Turns the hotkey settings into parsed Avalonia key gestures for the platform hotkey services.
 * Describe maps a key to the character or F-key number those services use to look up native key
 * codes.
 */
using Avalonia.Input;
using ClockifyTimer.Data;

namespace ClockifyTimer.Platform;

/// <summary>The enabled hotkeys of the settings, parsed for the platform services.</summary>
internal static class HotkeyGestures
{
    public static IEnumerable<(HotkeyAction Action, string Text, KeyGesture Gesture)> Enabled(AppSettings s)
    {
        // The actions are listed in a fixed order, so gestures come out in this order.
        var all = new[]
        {
            (HotkeyAction.NewTimer, s.HotkeyNew), (HotkeyAction.Pause, s.HotkeyPause),
            (HotkeyAction.Resume, s.HotkeyResume), (HotkeyAction.Stop, s.HotkeyStop),
            (HotkeyAction.ToggleMiniTimer, s.HotkeyToggleMini),
        };
        foreach (var (action, setting) in all)
        {
            // Disabled, blank and unparsable gestures are dropped silently, so callers never
            // report them as unavailable.
            if (!setting.Enabled || string.IsNullOrWhiteSpace(setting.Gesture)) continue;
            KeyGesture gesture;
            try { gesture = KeyGesture.Parse(setting.Gesture); }
            catch (ArgumentException) { continue; }
            // The gesture's own text is returned alongside it so a failed registration can be
            // reported in the form the user typed.
            yield return (action, setting.Gesture, gesture);
        }
    }

    /// <summary>Letters and digits as their ASCII code, F-keys as their number (1..24); null otherwise.</summary>
    public static (char? Ascii, int? FKey) Describe(Key key) => key switch
    {
        >= Key.A and <= Key.Z => ((char)('A' + (key - Key.A)), null),
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0)), null),
        >= Key.F1 and <= Key.F24 => (null, key - Key.F1 + 1),
        _ => (null, null),
    };
}
