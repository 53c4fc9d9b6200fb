using System.Text;
using Microsoft.Identity.Client;

namespace ClockifyTimer.Platform;

/// <summary>
/// Microsoft sign-in for Azure DevOps with MSAL (public client, system browser). The token
/// cache is kept in the vault, so a sign-in lasts across restarts.
/// </summary>
public sealed class MsalAzureDevOpsAuth : IAzureDevOpsAuth
{
    /// <summary>The vault entry that holds the token cache; clearing it signs out.</summary>
    public const string TokenCacheName = "adoTokenCache";

    public static readonly string[] Scopes = ["499b84ac-1321-427f-aa17-267ca6975798/user_impersonation"];

    private readonly IPublicClientApplication _app;

    public MsalAzureDevOpsAuth(AzureDevOpsConfig config, ISecretVault vault)
    {
        _app = PublicClientApplicationBuilder.Create(config.ClientId.Trim())
            .WithAuthority(AzureCloudInstance.AzurePublic, config.TenantId.Trim())
            .WithRedirectUri("http://localhost")
            .Build();
        _app.UserTokenCache.SetBeforeAccess(args =>
        {
            // Always from the vault, so a sign-out (cleared entry) takes effect at once.
            var cache = vault.Load(TokenCacheName);
            args.TokenCache.DeserializeMsalV3(cache is null ? null : Encoding.UTF8.GetBytes(cache), shouldClearExistingCache: true);
        });
        _app.UserTokenCache.SetAfterAccess(args =>
        {
            if (args.HasStateChanged)
            {
                vault.Save(TokenCacheName, Encoding.UTF8.GetString(args.TokenCache.SerializeMsalV3()));
            }
        });
    }

    public async Task<string?> GetAccessTokenAsync(bool interactive, CancellationToken ct = default)
    {
        var account = (await _app.GetAccountsAsync()).FirstOrDefault();
        if (account is not null)
        {
            try
            {
                return (await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct)).AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // Expired or revoked: only an interactive sign-in helps.
            }
            // Offline, MSAL may throw a plain HttpRequestException rather than an MsalException.
            catch (Exception ex) when (!interactive && ex is MsalException or HttpRequestException)
            {
                return null;
            }
        }
        if (!interactive) return null;

        try
        {
            return (await _app.AcquireTokenInteractive(Scopes).WithUseEmbeddedWebView(false).ExecuteAsync(ct)).AccessToken;
        }
        catch (MsalClientException ex) when (ex.ErrorCode == MsalError.AuthenticationCanceledError)
        {
            return null;
        }
    }
}
