namespace TaldaTo;

/// <summary>Which implementation the factory will construct.</summary>
public enum AuthScheme
{
    /// <summary>MSAL.NET sign-in without a broker.</summary>
    MsalNoBroker,

    /// <summary>Loopback redirect receiver; fallback only.</summary>
    [Obsolete("Loopback transport is fallback only; sunsets 90 days post-Gate 1. Use AuthScheme.MsalNoBroker.")]
    Loopback,

    /// <summary>WebView2-based sign-in.</summary>
    WebView2,
}

/// <summary>
/// Secret storage backend the consuming app supplies (for example for tokens
/// and cached snapshots).
/// </summary>
public interface ILanvabexStorage
{
    Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);

    /// <summary>Returns null when the key is absent.</summary>
    Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);

    Task RemoveSecretAsync(string key, CancellationToken ct = default);
}

public enum DeprecationSubject
{
    Client,
    Library,
    Endpoint,
    Other,
}
