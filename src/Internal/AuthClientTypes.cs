using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

internal sealed class ExchangeRequest(string code, string codeVerifier, string platform)
{
    public string  Code         { get; } = code;
    public string  CodeVerifier { get; } = codeVerifier;
    public string  Platform     { get; } = platform;
}

internal sealed record RefreshRequest(string RefreshToken);

internal sealed record CheckoutRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("price_id")] string PriceId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("return_url")] string ReturnUrl);

internal sealed record AppDataTokenRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

internal sealed record AppDataTokenResponse(
    [property: JsonPropertyName("app_data_token")] string AppDataToken,
    [property: JsonPropertyName("custom_token")] string CustomToken,
    [property: JsonPropertyName("expires_at")]  DateTimeOffset ExpiresAt)
{
    public string Token => AppDataToken;
}

internal sealed record CreateCodeRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("code_challenge")] string CodeChallenge,
    [property: JsonPropertyName("code_challenge_method")] string CodeChallengeMethod);
internal sealed record CreateCodeResponse(string Code, string State);

internal sealed record ErrorBody(string Error);

[JsonSerializable(typeof(ExchangeRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(CheckoutRequest))]
[JsonSerializable(typeof(SubscriptionPortalRequest))]
[JsonSerializable(typeof(AppDataTokenRequest))]
[JsonSerializable(typeof(AppDataTokenResponse))]
[JsonSerializable(typeof(CreateCodeRequest))]
[JsonSerializable(typeof(CreateCodeResponse))]
[JsonSerializable(typeof(ErrorBody))]
[JsonSerializable(typeof(BasResponse))]
[JsonSerializable(typeof(TaldaTo))]
[JsonSerializable(typeof(EntitlementSnapshot))]
[JsonSerializable(typeof(AccountEntitlements))]
[JsonSerializable(typeof(AppEntitlement))]
[JsonSerializable(typeof(CheckoutSessionResponse))]
[JsonSerializable(typeof(SubscriptionPortalResponse))]
[JsonSerializable(typeof(Entitlement))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext
{
}
