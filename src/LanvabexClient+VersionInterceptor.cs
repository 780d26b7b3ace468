/*
 * Holds the version policy the server reports and the two exceptions raised for a rejected client
 * build or an error reply; each exception keeps its constructor arguments in get-only properties
 * for callers to inspect after catching.
 */
using System.Buffers;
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
}
