/*
 * Request and response shapes for the token exchange and refresh calls. The request records carry
 * snake_case JSON names for the wire. The response records carry none, because PublicAuthClient
 * fills them from the parsed server body.
 */
using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

/// <summary>
/// RedirectUri defaults to null, and ExchangeAsync builds this record without passing one.
/// </summary>
internal sealed record ExchangeRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("code_verifier")] string CodeVerifier,
    [property: JsonPropertyName("client_version")] string ClientVersion,
    [property: JsonPropertyName("redirect_uri")] string? RedirectUri = null);

internal sealed record RefreshRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("client_version")] string ClientVersion);

internal sealed record ErrorBody(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("message")] string Message);

internal sealed record ExchangeResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    TaldaTo Account,
    IReadOnlyList<Entitlement> Entitlements);

/// <summary>
/// RefreshToken is nullable because it is copied as-is from the parsed refresh body.
/// </summary>
internal sealed record RefreshResponse(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAt);
