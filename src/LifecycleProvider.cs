/*
 * Declares the states of the background activation lifecycle and the events it reports for
 * observability. These enums carry no behaviour here; member order fixes their underlying values,
 * starting from zero.
 */
namespace TaldaTo;

/// <summary>
/// State of the background activation/verification lifecycle.
/// </summary>
public enum ActivationState
{
    Idle,
    RestoringSession,
    VerifyingEntitlement,
    EntitlementCachedValid,
    EntitlementFreshValid,
    EntitlementNone,
    PostCheckoutActivation,
    FreshLaunchRestoration,
    PendingUserAction,
    Failed,
}

/// <summary>Activation-observability events.</summary>
public enum ActivationEvent
{
    AppLaunched,
    AppLaunchedNoSession,
    BasFound,
    BasMissing,
    BasInvalid,
    EntitlementCheckSuccessPro,
    EntitlementCheckSuccessNone,
    EntitlementCheckFailure,
    CheckoutCompleted,
    ActivationPolledActive,
    ActivationPolledInactive,
    ActivationTimedOut,
    UserSignedIn,
    UserSkipped,
    UserClickedRetry,
    AutoAdvance,
}
