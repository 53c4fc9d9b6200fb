using ClockifyTimer.Api;
using ClockifyTimer.Api.Models;
using ClockifyTimer.Data;
using ClockifyTimer.Platform;
using ClockifyTimer.Stubs;

namespace ClockifyTimer.Tests;

/// <summary>The work-item picker's client and sign-in, against the Azure DevOps and sign-in stand-ins.</summary>
[Collection("stub")]
public sealed class AzureDevOpsTests(StubFixture stub)
{
    private string Org => stub.BaseUrl + "/Peltevex";

    /// <summary>
    /// No types means any type, and every call excludes the same four states.
    /// </summary>
    private static WorkItemFilter Filter(bool currentSprint, params string[] types) => new()
    {
        Types = [.. types], CurrentSprintOnly = currentSprint, ExcludeStates = ["Closed", "Done", "Removed", "In Deployment"],
    };

    [Fact]
    public async Task PickerListsTheUsersItemsThatMatchTheFilter()
    {
        using var client = new AzureDevOpsClient(_ => Task.FromResult<string?>("stub-ado-token-alex"));

        var sprint = await client.GetAssignedWorkItemsAsync(Org, "Bridge", Filter(true, "User Story", "Bug"));
        Assert.Equal([6371, 6360], sprint.Select(i => i.Id));
        Assert.Equal("6360 Bridge to Migration", sprint[1].Description);

        var allSprints = await client.GetAssignedWorkItemsAsync(Org, "Bridge", Filter(false, "User Story"));
        Assert.Equal([7101, 6360, 6290], allSprints.Select(i => i.Id));
        Assert.All(allSprints, i => Assert.Equal("User Story", i.Type));
    }

    [Fact]
    public async Task PickerFailsWithoutAValidSignIn()
    {
        using var signedOut = new AzureDevOpsClient(_ => Task.FromResult<string?>(null));
        // A null token stands for signed out, so the client throws instead of returning an empty
        // list.
        var notSignedIn = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            signedOut.GetAssignedWorkItemsAsync(Org, null, Filter(false)));
        Assert.Contains("Not signed in", notSignedIn.Message);

        using var wrongToken = new AzureDevOpsClient(_ => Task.FromResult<string?>("expired"));
        var rejected = await Assert.ThrowsAsync<HttpRequestException>(() =>
            wrongToken.GetAssignedWorkItemsAsync(Org, null, Filter(false)));
        Assert.Contains("401", rejected.Message);
    }

    [Fact]
    public async Task SignInIsKeptInTheVaultUntilSignOut()
    {
        using var db = new AppDatabase();
        var vault = PlatformServices.CreateSecretVault(db);
        var config = AzureDevOpsConfig.Load();
        // The entry is cleared first, so a session stored by an earlier run can't answer the
        // silent call.
        vault.Clear(MsalAzureDevOpsAuth.TokenCacheName);
        Assert.Null(await PlatformServices.CreateAzureDevOpsAuth(config, vault).GetAccessTokenAsync(false));

        SignIn.Run("stub-key-alex");
        var auth = PlatformServices.CreateAzureDevOpsAuth(config, vault);
        Assert.Equal("stub-ado-token-alex", await auth.GetAccessTokenAsync(false));

        // Sign-out clears the vault entry; the auth already made must see it too.
        vault.Clear(MsalAzureDevOpsAuth.TokenCacheName);
        Assert.Null(await auth.GetAccessTokenAsync(false));
    }

    [Fact]
    public void FilterChoicesSurviveARestart()
    {
        var config = AzureDevOpsConfig.Load();
        config.Types = ["Bug"];
        config.CurrentSprintOnly = false;
        config.Save();

        var loaded = AzureDevOpsConfig.Load();
        Assert.Equal(["Bug"], loaded.Types);
        Assert.Equal(4, loaded.ExcludeStates.Count);
        Assert.False(loaded.CurrentSprintOnly);
    }
}
