using Microsoft.Identity.Client;

namespace ClockifyTimer.UI;

/// <summary>
/// Turn an MSAL exception into a message people can act on. A misconfigured Entra app
/// registration is by far the likeliest cause of a failed sign-in, and the default MSAL
/// text does not say what to fix.
/// </summary>
public static class AuthErrors
{
    public static string Describe(Exception ex)
    {
        // The error code goes in front so Hint can match it even when the message text leaves it
        // out.
        var message = ex is MsalServiceException se
            ? $"[{se.ErrorCode}] {se.Message}"
            : ex is MsalException me
                ? $"[{me.ErrorCode}] {me.Message}"
                : ex.Message;

        var hint = Hint(message);
        return hint.Length > 0 ? message + "\n\n" + hint : message;
    }

    private static string Hint(string message)
    {
        // Checks run in order and the first match wins. The bare number also matches when the
        // AADSTS prefix is absent.
        if (message.Contains("7000218"))
            return "Fix: Entra app registration → Authentication → Advanced settings → \"Allow public client flows\" = Yes.";

        if (message.Contains("AADSTS50011") || message.Contains("redirect", StringComparison.OrdinalIgnoreCase))
            return "Fix: app registration → Authentication → add a \"Mobile and desktop applications\" platform with redirect URI http://localhost.";

        if (message.Contains("AADSTS65001") || message.Contains("70011") ||
            message.Contains("consent", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("invalid scope", StringComparison.OrdinalIgnoreCase))
            return "Fix: app registration → API permissions → add Azure DevOps → Delegated → user_impersonation, then consent at sign-in.";

        // An empty hint makes Describe return the message unchanged.
        return "";
    }
}
