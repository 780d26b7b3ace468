using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

/// <summary>Body for <c>POST /api/v1/sdk/subscription-portal</c>.</summary>
internal sealed record SubscriptionPortalRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

/// <summary>Body for <c>POST /api/v1/sdk/data-token</c>.</summary>
internal sealed record AppDataTokenRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

/// <summary>Body for <c>POST /api/v1/sdk/auth/code</c> (native sign-in handoff).</summary>
internal sealed record CreateCodeRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("code_challenge")] string CodeChallenge,
    [property: JsonPropertyName("code_challenge_method")] string CodeChallengeMethod);

/// <summary>What <c>POST /api/v1/sdk/auth/code</c> returns.</summary>
internal sealed record CreateCodeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>What <c>POST /api/v1/sdk/data-token</c> returns.</summary>
internal sealed record AppDataTokenResponse(
    [property: JsonPropertyName("app_data_token")] string? AppDataToken,
    [property: JsonPropertyName("custom_token")] string? CustomToken,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt)
{
    /// <summary>The token, regardless of which key TaldaTo returns it under.</summary>
    public string? Token => AppDataToken ?? CustomToken;
}

/// <summary>Standard error body.</summary>
internal sealed record ErrorBody(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("message")] string Message);
