/*
 * Starts the app: Velopack's install and update hooks run first, then Avalonia runs on a classic
 * desktop lifetime that ends only on an explicit Shutdown call.
 */
using Avalonia;
using Velopack;

namespace ClockifyTimer;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install/update hooks must run before anything else.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
