/*
 * Immutable records that System.Text.Json fills from the server's checkout and billing-portal
 * replies, plus a plan description built on the client side. The JsonPropertyName attributes map
 * the reply's snake_case fields onto these properties.
 */
using System.Text.Json.Serialization;

namespace TaldaTo
{
    #region models

    // --- Response

    /// <summary>
    /// Server response for a subscription checkout request.
    /// Client redirects the user to <see cref="CheckoutUrl"/>; Paddle handles the rest.
    /// </summary>
    public sealed record CheckoutSessionResponse
    {
        /// <summary>
        /// A plain bool, so a reply without "ok" reads as false rather than failing.
        /// </summary>
        [JsonPropertyName("ok")]
        public bool Ok { get; init; }

        /// <summary>
        /// Marked required, so in .NET 8 deserialization throws a JsonException when checkout_url
        /// is absent instead of leaving it null.
        /// </summary>
        [JsonPropertyName("checkout_url")]
        public required string CheckoutUrl { get; init; }

        /// <summary>
        /// Server-side expiry of the checkout session.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public DateTimeOffset ExpiresAt { get; init; }

        [JsonPropertyName("taldato_id")]
        public required string TaldaToId { get; init; }

        [JsonPropertyName("app_slug")]
        public required string AppSlug { get; init; }

        /// <summary>
        /// The plan the checkout was opened for.
        /// </summary>
        [JsonPropertyName("plan")]
        public string? Plan { get; init; }

        [JsonPropertyName("price_id")]
        public string? PriceId { get; init; }
    }

    /// <summary>
    /// Server response for a subscription portal URL request.
    /// </summary>
    public sealed record SubscriptionPortalResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; init; }

        [JsonPropertyName("url")]
        public required string Url { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset ExpiresAt { get; init; }

        [JsonPropertyName("taldato_id")]
        public required string TaldaToId { get; init; }

        /// <summary>
        /// Optional here, unlike the checkout reply, where app_slug is required and a missing value
        /// fails deserialization.
        /// </summary>
        [JsonPropertyName("app_slug")]
        public string? AppSlug { get; init; }
    }

    /// <summary>
    /// A single Paddle plan with its price and return URL.
    /// </summary>
    public sealed record PaddlePlan
    {
        /// <summary>
        /// This record carries no JsonPropertyName attributes, so its JSON names are not tied to
        /// the server's snake_case.
        /// </summary>
        public required string Plan { get; init; }

        public string? PriceId { get; init; }

        public Uri? ReturnUrl { get; init; }
    }
    #endregion
}
