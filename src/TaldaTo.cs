/*
 * Holds the account identity shared across apps. Its JSON property names define the layout that
 * PersistSessionAsync writes under the account key for restoring across launches.
 */
using System.Text.Json.Serialization;

namespace TaldaTo;

/// <summary>
/// A Taldato: the common profile shared across apps.
/// </summary>
public sealed record TaldaTo
{
    [JsonPropertyName("taldato_id")]
    public required string TaldaToId { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    /// <summary>
    /// When this account snapshot was fetched.
    /// </summary>
    [JsonPropertyName("fetched_at")]
    public DateTimeOffset FetchedAt { get; init; }
}
