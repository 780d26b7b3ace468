/*
 * Describes a checkout payload for System.Text.Json, with each property mapped to a snake_case
 * JSON field.
 */
using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

/// <summary>
/// Null PriceId or ReturnUrl values are serialized as JSON null unless the serializer options
/// ignore nulls.
/// </summary>
internal sealed record CheckoutRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("price_id")] string? PriceId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("return_url")] string? ReturnUrl);
