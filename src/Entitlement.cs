using System.Text.Json.Serialization;

namespace TaldaTo;

public sealed class EntitlementSnapshot
{
    public bool Active { get; init; }
    public string? Plan { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; init; }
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

    [JsonPropertyName("lookup_key")]
    public string LookupKey { get; init; } = "";

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("store")]
    public string? Store { get; init; }

    /// <summary>True while <see cref="ExpiresAt"/> is unset or still in the future.</summary>
    [JsonIgnore]
    public bool Active => ExpiresAt is null || ExpiresAt > DateTimeOffset.UtcNow;
}
