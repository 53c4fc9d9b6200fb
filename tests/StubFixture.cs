using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ClockifyTimer.Stubs;
using Microsoft.AspNetCore.Builder;
using Velopack;

namespace ClockifyTimer.Tests;

/// <summary>
/// The stand-in on a loopback port, the app pointed at it through CLOCKIFY_API_URL, and a fresh
/// ApplicationData folder, as a run from the README sets them up.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    public const string AlexKey = "stub-key-alex";
    public const string Workspace = "ws-peltevex";
    public const string AlexId = "u-alex";

    private WebApplication? _stub;

    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Headless session on which the tests run UI code through OnUi.
    /// </summary>
    public HeadlessUnitTestSession Ui { get; } = HeadlessUnitTestSession.StartNew(typeof(App));

    // Runs a test on the UI thread to its end: Ui.Dispatch takes an async lambda without a result
    // as a Func<Task> and would return at its first await, dropping what fails after it.
    public Task OnUi(Func<Task> test) => Ui.Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    internal static T Find<T>(Window w, Func<T, bool> match) where T : Control =>
        w.GetLogicalDescendants().OfType<T>().First(match);

    internal static void Click(Window w, string content) =>
        Find<Button>(w, b => (b.Content as string) == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Waits for the UI to get where a step has sent it, a few seconds at most.
    internal static async Task Until(Func<bool> done)
    {
        // 250 tries of 20 ms, about 5 seconds. The last check fails the test if the UI never got
        // there.
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    public async Task InitializeAsync()
    {
        VelopackApp.Build().Run(); // as Program.Main does; UpdateService needs it
        // On Linux, ApplicationData follows XDG_CONFIG_HOME, so settings and the vault start empty
        // in a fresh temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("clockifytimer-tests").FullName);
        // Port 0 takes any free port. The real URL is known only after the start.
        _stub = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _stub.StartAsync();
        BaseUrl = _stub.Urls.First();
        Environment.SetEnvironmentVariable("CLOCKIFY_API_URL", BaseUrl + "/api/v1/");
    }

    public async Task DisposeAsync()
    {
        Ui.Dispose();
        if (_stub is not null) await _stub.DisposeAsync();
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
