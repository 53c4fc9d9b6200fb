using Avalonia.Headless;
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
    public HeadlessUnitTestSession Ui { get; } = HeadlessUnitTestSession.StartNew(typeof(App));

    // Runs a test on the UI thread to its end: Ui.Dispatch takes an async lambda without a result
    // as a Func<Task> and would return at its first await, dropping what fails after it.
    public Task OnUi(Func<Task> test) => Ui.Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    public async Task InitializeAsync()
    {
        VelopackApp.Build().Run(); // as Program.Main does; UpdateService needs it
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("clockifytimer-tests").FullName);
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
