using ClockifyTimer.Data;

namespace ClockifyTimer.Platform;

/// <summary>Raw name/value storage for secrets (AppDatabase); vaults protect what goes in.</summary>
public interface ISecretStore
{
    void SetSecret(string name, string value);
    string? GetSecret(string name);
    void DeleteSecret(string name);
}

public interface ISecretVault
{
    void Save(string name, string secret);
    string? Load(string name);
    void Clear(string name);
}

public enum NotifyLevel { Normal, Warning, Error }

public interface INotifier
{
    void Notify(string title, string text, NotifyLevel level = NotifyLevel.Normal);
}

/// <summary>Time since the last keyboard or mouse input anywhere on the desktop.</summary>
public interface IIdleSource
{
    TimeSpan GetIdleTime();
}

public enum HotkeyAction { NewTimer, Pause, Resume, Stop, ToggleMiniTimer }

public interface IHotkeyService : IDisposable
{
    /// <summary>Raised on the UI thread.</summary>
    event EventHandler<HotkeyAction>? HotkeyPressed;

    /// <summary>Registers the enabled hotkeys; returns the gestures another program holds.</summary>
    IReadOnlyList<string> Register(AppSettings settings);

    void UnregisterAll();
}

public interface IAzureDevOpsAuth
{
    /// <summary>Token, or null when not signed in (and not interactive) or the user cancelled.</summary>
    Task<string?> GetAccessTokenAsync(bool interactive, CancellationToken ct = default);
}
