/*
 * Body and reply of the create-code call that starts device linking; CreateCodeAsync sends the
 * request and returns the deserialized reply unchanged.
 */
using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

internal sealed class CreateCodeRequest
{
    [JsonPropertyName("app_slug")]
    public string AppSlug { get; init; } = "";

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; init; } = "";
}

internal sealed record CreateCodeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
