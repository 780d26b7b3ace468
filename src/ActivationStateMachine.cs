/*
 * Reads the embedded activation chart once and answers queries against it: which state an event
 * leads to, when and where a state advances on its own, its retry budget and display text, and
 * whether a piece of copy contains a banned phrase. The constructor parses the resource and
 * indexes each entry under "states" by its snake_case key. Every query converts the enum to that
 * key with ToJsonKey and reads the matching JSON node, and targets read back go through
 * FromJsonKey. Lookups that find nothing return null, empty text or the current state; only Next
 * throws, and only for an unindexed state.
 */
using System.Text.Json;

namespace TaldaTo;

/// <summary>
/// Loads <c>activation-state-machine.json</c> (embedded into the assembly)
/// and exposes the state/transition graph, retry budgets, and copy guardrails.
/// Spec is canonical; do not redefine here.
/// </summary>
public sealed class ActivationStateMachine
{
    /// <summary>
    /// Kept for the object's whole life because the JsonElement values in states point into this
    /// document; disposing it would invalidate them.
    /// </summary>
    private readonly JsonDocument document;
    /// <summary>
    /// Keys are ordinal and case-sensitive; a repeated name under "states" keeps the last entry.
    /// </summary>
    private readonly Dictionary<string, JsonElement> states;

    public ActivationStateMachine()
    {
        this.document = LoadEmbeddedSpec();
        this.states = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        // GetProperty throws KeyNotFoundException if the root has no "states" property, so a
        // malformed spec fails at construction rather than at the first query.
        var root = this.document.RootElement.GetProperty("states");
        foreach (var entry in root.EnumerateObject())
        {
            this.states[entry.Name] = entry.Value;
        }
    }

    /// <summary>Loads the embedded spec JSON (no external file dependency at runtime).</summary>
    public static JsonDocument LoadEmbeddedSpec()
    {
        // The manifest name is the namespace prefix plus the file name; a missing resource throws
        // instead of yielding an empty machine.
        using var stream = typeof(ActivationStateMachine).Assembly
            .GetManifestResourceStream("TaldaTo.activation-state-machine.json")
            ?? throw new InvalidOperationException("Embedded activation-state-machine.json not found.");
        // Parse reads the whole stream before the using disposes it, so the returned document does
        // not depend on the stream.
        return JsonDocument.Parse(stream);
    }

    public ActivationState InitialState => ActivationState.Idle;

    public TimeSpan? AutoAdvanceAfter(ActivationState state)
    {
        if (!this.states.TryGetValue(ToJsonKey(state), out var node))
        {
            return null;
        }

        // An absent or non-numeric value means no automatic advance; GetInt32 still throws on a
        // fractional or out-of-range number.
        if (!node.TryGetProperty("auto_advance_after_ms", out var value)
            || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return TimeSpan.FromMilliseconds(value.GetInt32());
    }

    public ActivationState? AutoAdvanceTarget(ActivationState state)
    {
        if (!this.states.TryGetValue(ToJsonKey(state), out var node))
        {
            return null;
        }

        // Checked independently of auto_advance_after_ms, so a state can report a target without a
        // delay or a delay without a target.
        if (!node.TryGetProperty("auto_advance_to", out var value))
        {
            return null;
        }

        // A name not known to FromJsonKey yields null; a non-string value makes GetString throw.
        return FromJsonKey(value.GetString());
    }

    public ActivationState Next(
        ActivationState current,
        ActivationEvent evt,
        ActivationContext? context = null)
    {
        // Unlike the other queries, an unknown state is an error here rather than a null.
        if (!this.states.TryGetValue(ToJsonKey(current), out var node))
        {
            throw new ArgumentOutOfRangeException(nameof(current), current, "Unknown state.");
        }

        // A state with no transitions, or with none for this event, ignores the event and stays
        // put.
        if (!node.TryGetProperty("transitions", out var transitions))
        {
            return current;
        }

        var key = ToJsonKey(evt);
        if (!transitions.TryGetProperty(key, out var transition))
        {
            return current;
        }

        return ResolveTransition(transition, context, current);
    }

    public RetryBudget? GetRetryBudget(ActivationState state)
    {
        // No budget unless the state exists and declares retry_budget; once declared, all four
        // fields are required and GetProperty throws if one is missing.
        if (!this.states.TryGetValue(ToJsonKey(state), out var node)
            || !node.TryGetProperty("retry_budget", out var budget))
        {
            return null;
        }

        return new RetryBudget(
            budget.GetProperty("max_retries").GetInt32(),
            TimeSpan.FromMilliseconds(budget.GetProperty("initial_backoff_ms").GetInt32()),
            TimeSpan.FromMilliseconds(budget.GetProperty("max_backoff_ms").GetInt32()),
            budget.GetProperty("backoff_multiplier").GetDouble());
    }

    public bool IsCopyAllowed(string copy)
    {
        ArgumentNullException.ThrowIfNull(copy);

        // Without the list every copy passes.
        if (!this.document.RootElement.TryGetProperty("anti_patterns_enforced", out var list))
        {
            return true;
        }

        foreach (var item in list.EnumerateArray())
        {
            var token = item.GetString();
            if (string.IsNullOrEmpty(token))
            {
                continue;
            }

            // Plain case-insensitive substring match, so a banned phrase inside a longer word also
            // rejects the copy; empty entries are skipped above since they would match any copy.
            if (copy.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Returns the display copy attached to a state, or empty string.</summary>
    public string DisplayCopy(ActivationState state)
    {
        if (!this.states.TryGetValue(ToJsonKey(state), out var node)
            || !node.TryGetProperty("display", out var display))
        {
            return string.Empty;
        }

        // Missing or null text gives an empty string, the same result as a missing state or
        // display node.
        return display.TryGetProperty("text", out var text) ? text.GetString() ?? string.Empty : string.Empty;
    }

    private ActivationState ResolveTransition(JsonElement transition, ActivationContext? context, ActivationState fallback)
    {
        // A bare string entry is an unconditional target; an unknown name falls back to the
        // current state.
        if (transition.ValueKind == JsonValueKind.String)
        {
            return FromJsonKey(transition.GetString()) ?? fallback;
        }

        if (transition.ValueKind != JsonValueKind.Object)
        {
            return fallback;
        }

        // The guard is evaluated only when a context is given; with a when clause but no context,
        // control reaches the else-if below and follows "to" unguarded. Example:
        // {"when":{"bas_present":true},"to":"restoring_session","else":"failed"} gives
        // restoring_session for BasPresent true, failed for false, and restoring_session for a
        // null context.
        if (transition.TryGetProperty("when", out var guard) && context is not null)
        {
            if (MatchesGuard(guard, context))
            {
                if (transition.TryGetProperty("to", out var to))
                {
                    // A matched guard with no "to" falls through to the fallback.
                    return FromJsonKey(to.GetString()) ?? fallback;
                }
            }
            else if (transition.TryGetProperty("else", out var alt))
            {
                // A failed guard with no "else" keeps the current state.
                return FromJsonKey(alt.GetString()) ?? fallback;
            }
        }
        else if (transition.TryGetProperty("to", out var direct))
        {
            return FromJsonKey(direct.GetString()) ?? fallback;
        }

        return fallback;
    }

    private static bool MatchesGuard(JsonElement guard, ActivationContext context)
    {
        foreach (var predicate in guard.EnumerateObject())
        {
            // Only a JSON true means expected true; false or any other value is read as expecting
            // false.
            var expected = predicate.Value.ValueKind == JsonValueKind.True;
            // Names not listed here give null, which fails the guard, so an unrecognised predicate
            // blocks the "to" branch.
            var actual = predicate.Name switch
            {
                "bas_present" => context.BasPresent,
                "entitlement_cache_present" => context.EntitlementCachePresent,
                _ => (bool?)null,
            };

            if (actual is null || actual.Value != expected)
            {
                return false;
            }
        }

        // Every predicate must match; an empty guard object matches any context.
        return true;
    }

    /// <summary>
    /// These keys must match the spec's property names and the strings in FromJsonKey; an enum
    /// value left out here throws.
    /// </summary>
    internal static string ToJsonKey(ActivationState s) => s switch
    {
        ActivationState.Idle => "idle",
        ActivationState.RestoringSession => "restoring_session",
        ActivationState.VerifyingEntitlement => "verifying_entitlement",
        ActivationState.EntitlementCachedValid => "entitlement_cached_valid",
        ActivationState.EntitlementFreshValid => "entitlement_fresh_valid",
        ActivationState.EntitlementNone => "entitlement_none",
        ActivationState.PostCheckoutActivation => "post_checkout_activation",
        ActivationState.FreshLaunchRestoration => "fresh_launch_restoration",
        ActivationState.PendingUserAction => "pending_user_action",
        ActivationState.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "Unknown state."),
    };

    /// <summary>
    /// The inverse of ToJsonKey for states; null or an unknown name gives null so callers can fall
    /// back.
    /// </summary>
    internal static ActivationState? FromJsonKey(string? key) => key switch
    {
        "idle" => ActivationState.Idle,
        "restoring_session" => ActivationState.RestoringSession,
        "verifying_entitlement" => ActivationState.VerifyingEntitlement,
        "entitlement_cached_valid" => ActivationState.EntitlementCachedValid,
        "entitlement_fresh_valid" => ActivationState.EntitlementFreshValid,
        "entitlement_none" => ActivationState.EntitlementNone,
        "post_checkout_activation" => ActivationState.PostCheckoutActivation,
        "fresh_launch_restoration" => ActivationState.FreshLaunchRestoration,
        "pending_user_action" => ActivationState.PendingUserAction,
        "failed" => ActivationState.Failed,
        _ => null,
    };

    /// <summary>
    /// Event keys are only looked up under a state's transitions, so no reverse mapping exists.
    /// </summary>
    internal static string ToJsonKey(ActivationEvent e) => e switch
    {
        ActivationEvent.AppLaunched => "app_launched",
        ActivationEvent.AppLaunchedNoSession => "app_launched_no_session",
        ActivationEvent.BasFound => "bas_found",
        ActivationEvent.BasMissing => "bas_missing",
        ActivationEvent.BasInvalid => "bas_invalid",
        ActivationEvent.EntitlementCheckSuccessPro => "entitlement_check_success_pro",
        ActivationEvent.EntitlementCheckSuccessNone => "entitlement_check_success_none",
        ActivationEvent.EntitlementCheckFailure => "entitlement_check_failure",
        ActivationEvent.CheckoutCompleted => "checkout_completed",
        ActivationEvent.ActivationPolledActive => "activation_polled_active",
        ActivationEvent.ActivationPolledInactive => "activation_polled_inactive",
        ActivationEvent.ActivationTimedOut => "activation_timed_out",
        ActivationEvent.UserSignedIn => "user_signed_in",
        ActivationEvent.UserSkipped => "user_skipped",
        ActivationEvent.UserClickedRetry => "user_clicked_retry",
        ActivationEvent.AutoAdvance => "auto_advance",
        _ => throw new ArgumentOutOfRangeException(nameof(e), e, "Unknown event."),
    };
}
