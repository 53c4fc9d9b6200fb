// Stand-in for a Microsoft sign-in: stores an MSAL (v3) token cache for the configured app registration
// where MsalAzureDevOpsAuth keeps it, through the app's own AppDatabase and vault. Its access token is
// the seeded user's token, which the Azure DevOps stand-in accepts.
using System.Globalization;
using System.Text.Json.Nodes;
using ClockifyTimer.Data;
using ClockifyTimer.Platform;

namespace ClockifyTimer.Stubs;

public static class SignIn
{
    /// <summary>
    /// Unlike a real MSAL sign-in, which gets its tokens from the Microsoft identity platform, this
    /// stub makes no request: it writes the cache directly, with the seeded user's Azure DevOps
    /// token as the access token and a made-up refresh token that the identity platform could not
    /// redeem.
    /// </summary>
    public static string Run(string apiKey)
    {
        var user = Seed.Load().Users.FirstOrDefault(u => u.ApiKey == apiKey)
            ?? throw new ArgumentException($"No seeded user has the key {apiKey}.");
        var config = AzureDevOpsConfig.Load();
        var tenant = config.TenantId.Trim();
        var client = config.ClientId.Trim();
        const string environment = "login.microsoftonline.com";
        var home = $"{user.ObjectId}.{tenant}";
        var scope = MsalAzureDevOpsAuth.Scopes[0];
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // MSAL reads its time fields as strings.
        string At(long seconds) => seconds.ToString(CultureInfo.InvariantCulture);

        var cache = new JsonObject
        {
            ["Account"] = new JsonObject
            {
                [$"{home}-{environment}-{tenant}"] = new JsonObject
                {
                    ["home_account_id"] = home, ["environment"] = environment, ["realm"] = tenant,
                    ["local_account_id"] = user.ObjectId, ["username"] = user.Email, ["name"] = user.Name,
                    ["authority_type"] = "MSSTS",
                },
            },
            ["AccessToken"] = new JsonObject
            {
                [$"{home}-{environment}-accesstoken-{client}-{tenant}-{scope}"] = new JsonObject
                {
                    ["home_account_id"] = home, ["environment"] = environment, ["client_id"] = client,
                    ["credential_type"] = "AccessToken", ["secret"] = user.AdoToken, ["realm"] = tenant,
                    ["target"] = scope, ["cached_at"] = At(now), ["expires_on"] = At(now + 8 * 3600),
                    ["extended_expires_on"] = At(now + 8 * 3600),
                },
            },
            ["RefreshToken"] = new JsonObject
            {
                [$"{home}-{environment}-refreshtoken-{client}--"] = new JsonObject
                {
                    ["home_account_id"] = home, ["environment"] = environment, ["client_id"] = client,
                    ["credential_type"] = "RefreshToken", ["secret"] = "stub-refresh-" + user.Id,
                },
            },
            ["IdToken"] = new JsonObject(),
            ["AppMetadata"] = new JsonObject(),
        };

        using var db = new AppDatabase();
        PlatformServices.CreateSecretVault(db).Save(MsalAzureDevOpsAuth.TokenCacheName, cache.ToJsonString());
        return $"Signed in as {user.Email} for app {client} (tenant {tenant}); the token cache is in {AppDatabase.DefaultDirectory}.";
    }
}
