using System.Text.RegularExpressions;

namespace ClockifyTimer.Services;

public static partial class DescriptionRules
{
    // One line: a work-item number, whitespace, a title ("6360 Bridge to Migration").
    [GeneratedRegex(@"^\d+[ \t]+\S[^\r\n]*$")]
    private static partial Regex WorkItem();

    public static bool IsWorkItem(string? text) => text is not null && WorkItem().IsMatch(text.Trim());

    /// <summary>Work-item descriptions are billable; anything else (standups, admin) is not.</summary>
    public static bool IsBillable(string? description) => IsWorkItem(description);
}
