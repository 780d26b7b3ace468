/*
 * Describes the cached entitlement payload and its fixed JSON property names, with a
 * source-generated serializer context registered for it; reading requires every field except the
 * device key thumbprint.
 */
using System.Text.Json.Serialization;

namespace TaldaTo;

[System.Text.Json.Serialization.JsonSerializable(typeof(EntitlementCache.CachePayload))]
internal sealed partial class EntitlementCacheJsonContext : System.Text.Json.Serialization.JsonSerializerContext;

/// <summary>
/// Local entitlement cache. Each cached payload carries the device key
/// thumbprint and a signature over its contents.
/// </summary>
public static class EntitlementCache
{
    /// <summary>
    /// A missing app_slug, entitlements, cached_at or sig makes deserialization throw, but an
    /// absent dpop_jkt leaves DpopJktThumbprint null.
    /// </summary>
    public record CachePayload(
        [property: JsonPropertyName("app_slug"), JsonRequired] string AppSlug,
        [property: JsonPropertyName("entitlements"), JsonRequired] IReadOnlyList<Entitlement> Entitlements,
        [property: JsonPropertyName("cached_at"), JsonRequired] DateTimeOffset CachedAt,
        [property: JsonPropertyName("dpop_jkt")] string DpopJktThumbprint,
        [property: JsonPropertyName("sig"), JsonRequired] string Signature);
}
