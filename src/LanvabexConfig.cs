namespace TaldaTo;

/// <summary>
/// Immutable configuration for the TaldaTo lib.
/// </summary>
public sealed record LanvabexConfig(
    Uri AuthorityUrl,
    Uri IdentityUrl,
    string AppSlug,
    string ClientId,
    string ClientVersion,
    string LibVersion,
    Uri RedirectUri,
    AuthScheme PreferredScheme = AuthScheme.MsalNoBroker)
{
    /// <summary>Convenience: defaults that point to the public production endpoints.</summary>
    public static LanvabexConfig Production(
        string appSlug,
        string clientVersion,
        string libVersion) => new(
            AuthorityUrl: new Uri("https://auth.account-service.example"),
            IdentityUrl: new Uri("https://identity.account-service.example"),
            AppSlug: appSlug,
            ClientId: appSlug,
            ClientVersion: clientVersion,
            LibVersion: libVersion,
            RedirectUri: new Uri("http://127.0.0.1:0/"),
            PreferredScheme: AuthScheme.MsalNoBroker);
}
