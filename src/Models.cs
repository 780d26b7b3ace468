/*
 * Records that System.Text.Json fills from the account service's JSON: one for the sign-in result,
 * and one for an account's entitlement overview that nests a record per app. Each property maps to
 * a snake_case key through its attribute. Missing optional keys leave null, false or an empty
 * list, while a missing required key makes deserialization throw. BasResponse also has a computed
 * Token, which the serializer ignores, that picks the bearer token for later calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldaTo;

/// <summary>
/// Response from the BAS login completion call.
/// Use <see cref="Bas"/> (preferred) or <see cref="SessionToken"/> for authenticated calls.
/// </summary>
public sealed record BasResponse
{
    /// <summary>
    /// Left false when the key is absent, since bool has no null state.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    // BAS (preferred)
    [JsonPropertyName("bas")]
    public string? Bas { get; init; }

    // Session token (fallback when no BAS is present)
    [JsonPropertyName("session_token")]
    public string? SessionToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    /// <summary>
    /// Non-nullable, so an absent key yields DateTimeOffset.MinValue instead of null.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Nullable, unlike ExpiresAt, so an absent key stays distinguishable from zero.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int? ExpiresIn { get; init; }

    [JsonPropertyName("absolute_expires_at")]
    public DateTimeOffset? AbsoluteExpiresAt { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    /// <summary>
    /// Required, so a response without this key makes deserialization throw a JsonException instead
    /// of producing a record with no id.
    /// </summary>
    [JsonPropertyName("taldato_id")]
    public required string TaldaToId { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    [JsonPropertyName("app_slug")]
    public string? AppSlug { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<Entitlement> ActiveEntitlements { get; init; } = [];

    /// <summary>
    /// Kept as a raw JsonElement, so any JSON shape (string, number or object) is accepted without
    /// conversion.
    /// </summary>
    [JsonPropertyName("lanvabex_lib_version")]
    public JsonElement? LanvabexLibVersion { get; init; }

    /// <summary>
    /// Token for reading the account's app data.
    /// Refresh before <see cref="AppDataTokenExpiresAt"/>.
    /// </summary>
    [JsonPropertyName("app_data_token")]
    public string? AppDataToken { get; init; }

    /// <summary>
    /// Null when the service sends no expiry for the app data token.
    /// </summary>
    [JsonPropertyName("app_data_token_expires_at")]
    public DateTimeOffset? AppDataTokenExpiresAt { get; init; }

    /// <summary>
    /// The bearer token to use for subsequent requests.
    /// Prefers BAS; falls back to SessionToken.
    /// </summary>
    [JsonIgnore]
    public string Token =>
        !string.IsNullOrEmpty(Bas) ? Bas
        : !string.IsNullOrEmpty(SessionToken) ? SessionToken
        : throw new InvalidOperationException("BasResponse contained neither `bas` nor `session_token`.");
}

/// <summary>
/// Per-app entitlement status for a single Taldato.
/// </summary>
public sealed record AppEntitlement
{
    /// <summary>
    /// Required like the account id, so a missing key fails deserialization of the whole response.
    /// </summary>
    [JsonPropertyName("app_slug")]
    public required string AppSlug { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    /// <summary>The Lanvabex entitlement value.</summary>
    [JsonPropertyName("entitlement")]
    public required string Entitlement { get; init; }

    [JsonPropertyName("active")]
    public bool Active { get; init; }

    /// <summary>
    /// Plain strings here, unlike BasResponse.ActiveEntitlements, which holds Entitlement records.
    /// </summary>
    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<string> ActiveEntitlements { get; init; } = [];

    /// <summary>
    /// Null when the key is absent.
    /// </summary>
    [JsonPropertyName("override")]
    public EntitlementOverride? Override { get; init; }

    [JsonPropertyName("trial")]
    public TrialStatus? Trial { get; init; }
}

/// <summary>
/// Full entitlement response for a Taldato.
/// </summary>
public sealed record AccountEntitlements
{
    /// <summary>
    /// Required, so a missing key fails deserialization of the whole response.
    /// </summary>
    [JsonPropertyName("taldato_id")]
    public required string TaldaToId { get; init; }

    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<string> ActiveEntitlements { get; init; } = [];

    [JsonPropertyName("apps")]
    public IReadOnlyList<AppEntitlement> Apps { get; init; } = [];

    /// <summary>Lanvabex's own subscription plan/status.</summary>
    [JsonPropertyName("subscription")]
    public SubscriptionStatus? Subscription { get; init; }

    /// <summary>
    /// Non-nullable like ExpiresAt, so an absent key gives DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("fetched_at")]
    public DateTimeOffset FetchedAt { get; init; }

    [JsonPropertyName("cache_ttl_seconds")]
    public int? CacheTtlSeconds { get; init; }
}

/// <summary>Lanvabex subscription status: when it ends and the store it was bought through.</summary>
public sealed record SubscriptionStatus
{
    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }
}

/// <summary>An account's manual entitlement override.</summary>
public sealed record EntitlementOverride;

/// <summary>An account's trial for an app.</summary>
public sealed record TrialStatus;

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
