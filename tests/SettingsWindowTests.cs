/*
 * Drives the Settings window on the UI thread through the shared stub fixture, finding controls by
 * placeholder, text, value or button caption and raising their events as a user would. Each test
 * starts the dialog before editing and awaits it afterwards, because only a closing click
 * completes that task. The result is then checked against AppSettings, the Azure DevOps config and
 * the in-memory vault.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ClockifyTimer.Data;
using ClockifyTimer.Platform;
using ClockifyTimer.UI;
using static ClockifyTimer.Tests.StubFixture;

namespace ClockifyTimer.Tests;

/// <summary>The Settings window on Avalonia's headless platform.</summary>
[Collection("stub")]
public sealed class SettingsWindowTests(StubFixture stub)
{
    /// <summary>
    /// Holds secrets in a dictionary so a test can seed a token cache and later see whether it was
    /// removed.
    /// </summary>
    private sealed class MemoryVault : ISecretVault
    {
        public readonly Dictionary<string, string> Secrets = [];
        public void Save(string name, string secret) => Secrets[name] = secret;
        public string? Load(string name) => Secrets.GetValueOrDefault(name);
        public void Clear(string name) => Secrets.Remove(name);
    }

    [Fact]
    public Task SaveWritesPresetsHotkeysAndAzureDevOps() => stub.OnUi(async () =>
    {
        var settings = new AppSettings();
        var ado = AzureDevOpsConfig.Load();
        // Seeds the token cache so that Sign out has an entry to remove, which the last assertion
        // checks.
        var vault = new MemoryVault { Secrets = { [MsalAzureDevOpsAuth.TokenCacheName] = "{}" } };
        var window = new SettingsWindow(settings, ado, vault, new UpdateService());
        var closed = window.ShowDialogAsync();

        Click(window, "Add preset");
        Find<TextBox>(window, t => t.PlaceholderText == "Title, e.g. Standup").Text = "Standup";
        var gesture = Find<TextBox>(window, t => t.Text == "Ctrl+Alt+N");
        // Ctrl+Shift with K is pressed in the box showing Ctrl+Alt+N, and it must come out as
        // "Ctrl+Shift+K" below.
        gesture.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.K, KeyModifiers = KeyModifiers.Control | KeyModifiers.Shift });
        Find<TextBox>(window, t => t.PlaceholderText == AzureDevOpsConfig.DefaultOrgUrl).Text = "http://127.0.0.1:5099/Peltevex";
        Click(window, "Sign out");
        Click(window, "Save");

        Assert.True(await closed);
        var preset = Assert.Single(settings.QuickPresets);
        // The test sets no minutes, so 15 is what the added preset holds.
        Assert.Equal(("Standup", 15), (preset.Title, preset.Minutes));
        Assert.Equal("Ctrl+Shift+K", settings.HotkeyNew.Gesture);
        Assert.Equal("http://127.0.0.1:5099/Peltevex", AzureDevOpsConfig.Load().OrgUrl);
        Assert.Empty(vault.Secrets);
    });

    [Fact]
    public Task CancelChangesNothingAndRerunSetupIsReported() => stub.OnUi(async () =>
    {
        var settings = new AppSettings { ToastIntervalMinutes = 30 };
        var window = new SettingsWindow(settings, AzureDevOpsConfig.Load(), new MemoryVault(), new UpdateService());
        var closed = window.ShowDialogAsync();
        // The interval box is found by the 30 set above.
        Find<NumericUpDown>(window, n => n.Value == 30).Value = 5;
        Click(window, "Add preset");
        Click(window, "Cancel");
        // Cancel gives false and keeps both the interval and the empty preset list.
        Assert.False(await closed);
        Assert.Equal(30, settings.ToastIntervalMinutes);
        Assert.Empty(settings.QuickPresets);

        var again = new SettingsWindow(settings, AzureDevOpsConfig.Load(), new MemoryVault(), new UpdateService());
        var rerun = again.ShowDialogAsync();
        Click(again, "Re-run setup…");
        // Re-run setup also closes with true, so only RerunSetupRequested tells it apart from
        // Save.
        Assert.True(await rerun);
        Assert.True(again.RerunSetupRequested);
    });
}
