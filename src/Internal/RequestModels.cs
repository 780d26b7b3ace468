using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

/// <summary>Body for <c>POST /api/v1/sdk/subscription-portal</c>.</summary>
internal sealed record SubscriptionPortalRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

/// <summary>Body for <c>POST /api/v1/sdk/data-token</c>.</summary>
internal sealed record AppDataTokenRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

/// <summary>What <c>POST /api/v1/sdk/data-token</c> returns.</summary>
internal sealed record AppDataTokenResponse(
    [property: JsonPropertyName("app_data_token")] string? AppDataToken,
    [property: JsonPropertyName("custom_token")] string? CustomToken,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt)
{
    /// <summary>The token, regardless of which key TaldaTo returns it under.</summary>
    public string? Token => AppDataToken ?? CustomToken;
}
