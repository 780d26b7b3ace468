/*
 * Holds the version policy the server reports and the two exceptions raised for a rejected client
 * build or an error reply; each exception keeps its constructor arguments in get-only properties
 * for callers to inspect after catching.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TaldaTo.Internal;

namespace TaldaTo;

/// <summary>
/// Version policy the server reported for this client.
/// </summary>
public sealed record LibVersionPolicy
{
    public required DeprecationSubject Subject { get; init; }
    public string? MinVersion { get; init; }
    public string? Sunset { get; init; }
    public string? Link { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool RequiresUpgrade { get; init; }
}

/// <summary>
/// Thrown when the server rejects this client build under its version policy.
/// </summary>
public sealed class LanvabexClientKilledException : Exception
{
    /// <summary>
    /// Null when the exception is thrown without a policy, which is the constructor's default.
    /// </summary>
    public LibVersionPolicy? Policy { get; }

    public LanvabexClientKilledException(string message, LibVersionPolicy? policy = null)
        : base(message)
    {
        Policy = policy;
    }
}

/// <summary>
/// Thrown when the server answers a request with an error.
/// </summary>
public sealed class LanvabexApiException : Exception
{
    public int StatusCode { get; }

    /// <summary>
    /// Null when no server error text was passed in.
    /// </summary>
    public string? ServerError { get; }

    public LanvabexApiException(int statusCode, string? serverError, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ServerError = serverError;
    }

    /// <summary>
    /// Builds the exception from an error reply: its status code and, when the body is an
    /// <see cref="ErrorBody"/>, the server's error code and message.
    /// </summary>
    internal static async Task<LanvabexApiException> FromResponse(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        ErrorBody? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync(AuthClientJsonContext.Default.ErrorBody).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Not an error body (an empty reply or a page): only the status code is known.
        }

        var status = (int)response.StatusCode;
        return new LanvabexApiException(status, body?.Error, body?.Message ?? $"The service answered {status} {response.ReasonPhrase}.");
    }
}
