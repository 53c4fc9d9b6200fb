namespace ClockifyTimer.Platform;

// Used where DPAPI is not available: the secret is kept as given, in the
// app's own database under the user's profile.
internal sealed class PlainSecretVault : ISecretVault
{
    private readonly ISecretStore _store;

    public PlainSecretVault(ISecretStore store)
    {
        _store = store;
    }

    public void Save(string name, string secret) => _store.SetSecret(name, secret);

    public string? Load(string name)
    {
        var value = _store.GetSecret(name);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public void Clear(string name) => _store.DeleteSecret(name);
}
