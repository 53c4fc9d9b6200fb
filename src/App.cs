using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using ClockifyTimer.Api;
using ClockifyTimer.Data;
using ClockifyTimer.Platform;
using ClockifyTimer.UI;

namespace ClockifyTimer;

public sealed class App : Application
{
    private AppController? _controller;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Without the DataGrid's own theme, BulkEditWindow's grid is blank.
        Styles.Add(new StyleInclude(new Uri("avares://ClockifyTimer/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"),
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Not awaited, because this override is synchronous. StartAsync handles its own start
            // failures and shuts the app down itself.
            _ = StartAsync(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // A tray app: it runs until AppController's Exit, until first-run setup is cancelled, or until the start fails.
    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var db = new AppDatabase();
            var settings = db.LoadSettings();
            var vault = PlatformServices.CreateSecretVault(db);
            var apiKey = vault.Load("apiKey");
            // Setup runs when no key is stored or setup was never finished. A stored key alone
            // does not skip it.
            if (string.IsNullOrEmpty(apiKey) || !settings.SetupComplete)
            {
                var wizard = new SetupWizardWindow(settings);
                if (!await wizard.ShowDialogAsync())
                {
                    // No controller holds the database yet, so it is closed here before the app
                    // ends.
                    db.Dispose();
                    desktop.Shutdown();
                    return;
                }
                apiKey = wizard.ApiKey;
                vault.Save("apiKey", apiKey);
                db.SaveSettings(settings);
            }
            _controller = new AppController(db, settings, new ClockifyClient(apiKey), vault);
        }
        catch (Exception ex)
        {
            // A tray app that failed here would run on with nothing to show and no way to exit.
            await MessageBoxWindow.Show(null, "Clockify Timer", "Clockify Timer could not start: " + ex.Message, MessageButtons.Ok);
            // Exit code 1 marks a start that failed, unlike the cancelled setup, which shuts down
            // normally.
            desktop.Shutdown(1);
        }
    }
}
