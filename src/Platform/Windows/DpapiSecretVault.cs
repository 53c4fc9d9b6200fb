/*
 * Encrypts secrets with Windows DPAPI for the current user, then stores them as Base64 text
 * through the injected store. Loading reverses these steps and returns null when the entry is
 * missing or can't be decoded or decrypted.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace ClockifyTimer.Platform.Windows;

[SupportedOSPlatform("windows")]
internal sealed class DpapiSecretVault : ISecretVault
{
    /// <summary>
    /// Unprotect only succeeds with the same entropy bytes used by Protect, so changing this value
    /// makes every saved secret load as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ClockifyTimer.v1");
    private readonly ISecretStore _store;

    public DpapiSecretVault(ISecretStore store)
    {
        _store = store;
    }

    public void Save(string name, string secret)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
        _store.SetSecret(name, Convert.ToBase64String(protectedBytes));
    }

    public string? Load(string name)
    {
        var blob = _store.GetSecret(name);
        if (string.IsNullOrEmpty(blob))
        {
            return null;
        }

        try
        {
            var unprotected = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
        catch (CryptographicException)
        {
            // Wrong account / corrupted blob / cleared OS secret store.
            return null;
        }
        catch (FormatException)
        {
            // The stored text was not valid Base64.
            return null;
        }
    }

    public void Clear(string name)
    {
        _store.DeleteSecret(name);
    }
}
