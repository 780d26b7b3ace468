/*
 * Holds the two flags that transition guards test, and the retry envelope read from a state's
 * retry_budget, which turns an attempt number into a capped backoff delay.
 */
namespace TaldaTo;

/// <summary>Runtime guard inputs consumed by the transition graph; not persisted.</summary>
public sealed record ActivationContext(
    bool BasPresent = false,
    bool EntitlementCachePresent = false);

/// <summary>Retry envelope surfaced from a state's <c>retry_budget</c>.</summary>
public sealed record RetryBudget(
    int MaxRetries,
    TimeSpan InitialBackoff,
    TimeSpan MaxBackoff,
    double BackoffMultiplier)
{
    /// <summary>Deterministic (jitter-free) exponential backoff for a given attempt, capped at the maximum.</summary>
    public TimeSpan BackoffFor(int attempt)
    {
        // Zero and negative attempts both return the initial delay unscaled.
        if (attempt <= 0)
        {
            return this.InitialBackoff;
        }

        // Grows geometrically from attempt 1: with 500 ms initial and multiplier 2, attempt 1
        // gives 1000 ms and attempt 4 gives 8000 ms, cut to 4000 ms if that is the maximum.
        var raw = this.InitialBackoff.TotalMilliseconds * Math.Pow(this.BackoffMultiplier, attempt);
        var capped = Math.Min(raw, this.MaxBackoff.TotalMilliseconds);
        return TimeSpan.FromMilliseconds(capped);
    }
}
