/*
 * Factory that chooses each platform service by checking OperatingSystem.IsWindows at call time.
 * Windows gets the DPAPI vault, the Win32 idle source and the RegisterHotKey service, and every
 * other OS gets the plain vault and the X11 sources. Azure DevOps sign-in uses MSAL on every OS.
 */
using ClockifyTimer.Platform.Linux;
using ClockifyTimer.Platform.Windows;

namespace ClockifyTimer.Platform;

/// <summary>Picks the implementation of each platform service for the running OS.</summary>
public static class PlatformServices
{
    public static ISecretVault CreateSecretVault(ISecretStore store) =>
        OperatingSystem.IsWindows() ? new DpapiSecretVault(store) : new PlainSecretVault(store);

    public static IIdleSource CreateIdleSource() =>
        OperatingSystem.IsWindows() ? new WindowsIdleSource() : new X11IdleSource();

    public static IHotkeyService CreateHotkeyService() =>
        OperatingSystem.IsWindows() ? new WindowsHotkeyService() : new X11HotkeyService();

    public static IAzureDevOpsAuth CreateAzureDevOpsAuth(AzureDevOpsConfig config, ISecretVault vault) =>
        new MsalAzureDevOpsAuth(config, vault);
}
