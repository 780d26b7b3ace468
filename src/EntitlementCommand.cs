using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldaTo;

public sealed class TaldaTo
{
    public string Id { get; init; } = "";
    public string? GithubEmail { get; init; }
    public bool EmailVerified { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class EntitlementSnapshot
{
    public bool Active { get; init; }
    public string? Plan { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; init; }
}

public sealed class AccountEntitlements
{
    public IDictionary<string, AppEntitlement?> Entitlements { get; init; } =
        new Dictionary<string, AppEntitlement?>();
}

public sealed class AppEntitlement
{
    public bool Active { get; init; }
    public string? Plan { get; init; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }
}

public sealed class CheckoutSessionResponse
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; init; } = "";

    public string Url { get; init; } = "";

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed class SubscriptionPortalResponse
{
    public string Url { get; init; } = "";
}

/// <summary>A single server-side entitlement record — a resource the signed-in account is allowed to access.</summary>
public sealed class Entitlement
{
    [JsonPropertyName("app_slug")]
    public string AppSlug { get; init; } = "";

    [JsonPropertyName("resource_type")]
    public string ResourceType { get; init; } = "";

    [JsonPropertyName("resource_id")]
    public string ResourceId { get; init; } = "";

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}
