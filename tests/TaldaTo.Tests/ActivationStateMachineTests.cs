/*
 * Runs the activation chart through launch transitions, the retry budget after checkout, the timed
 * auto-advance and the display copy, comparing each against fixed expected values; xUnit builds a
 * new instance for each test, so every test gets a chart of its own.
 */
namespace TaldaTo.Tests;

public class ActivationStateMachineTests
{
    private readonly ActivationStateMachine chart = new();

    [Fact]
    public void LaunchPathsLeadWhereRestoreExpects()
    {
        Assert.Equal(ActivationState.PendingUserAction, chart.Next(ActivationState.Idle, ActivationEvent.AppLaunchedNoSession));
        Assert.Equal(ActivationState.RestoringSession,
            chart.Next(ActivationState.Idle, ActivationEvent.AppLaunched, new ActivationContext(BasPresent: true)));
        Assert.Equal(ActivationState.PendingUserAction,
            chart.Next(ActivationState.Idle, ActivationEvent.AppLaunched, new ActivationContext(BasPresent: false)));
        // With no context at all, AppLaunched is expected to lead to RestoringSession, the same as
        // when BasPresent is true, so a restore is tried.
        Assert.Equal(ActivationState.RestoringSession, chart.Next(ActivationState.Idle, ActivationEvent.AppLaunched));
        Assert.Equal(ActivationState.VerifyingEntitlement, chart.Next(ActivationState.RestoringSession, ActivationEvent.BasFound));
        Assert.Equal(ActivationState.PendingUserAction, chart.Next(ActivationState.RestoringSession, ActivationEvent.BasInvalid));
        // An event that has no move from EntitlementFreshValid is expected to leave the state as
        // it is, not to throw.
        Assert.Equal(ActivationState.EntitlementFreshValid, chart.Next(ActivationState.EntitlementFreshValid, ActivationEvent.UserSignedIn));
    }

    [Fact]
    public void PostCheckoutBudgetGrowsByItsMultiplierUpToTheMaximum()
    {
        var budget = chart.GetRetryBudget(ActivationState.PostCheckoutActivation);

        Assert.Equal(new RetryBudget(6, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(4000), 2), budget);
        // GetRetryBudget returns a nullable budget, hence the ! once the equality check has
        // passed.
        Assert.Equal(TimeSpan.FromMilliseconds(1000), budget!.BackoffFor(1));
        // The asserted backoffs fit 500 ms times 2 to the power of the attempt: attempt 1 gives
        // 1000 ms, attempt 3 gives 4000 ms, and attempt 5, which would give 16000 ms, is held at
        // the 4000 ms maximum.
        Assert.Equal(TimeSpan.FromMilliseconds(4000), budget.BackoffFor(3));
        Assert.Equal(TimeSpan.FromMilliseconds(4000), budget.BackoffFor(5));
    }

    [Fact]
    public void CachedValidAdvancesOnItsOwnAndOtherStatesDoNot()
    {
        Assert.Equal(TimeSpan.FromMilliseconds(1500), chart.AutoAdvanceAfter(ActivationState.EntitlementCachedValid));
        Assert.Equal(ActivationState.VerifyingEntitlement, chart.AutoAdvanceTarget(ActivationState.EntitlementCachedValid));
        // States without a timer report null for both the delay and the target.
        Assert.Null(chart.AutoAdvanceAfter(ActivationState.Idle));
        Assert.Null(chart.AutoAdvanceTarget(ActivationState.Idle));
    }

    [Fact]
    public void EveryStateHasAllowedCopyAndPressurePhrasesAreRefused()
    {
        // Looping over every enum value means that a state added later without allowed copy fails
        // this test.
        foreach (var state in Enum.GetValues<ActivationState>())
        {
            Assert.NotEmpty(chart.DisplayCopy(state));
            Assert.True(chart.IsCopyAllowed(chart.DisplayCopy(state)), state.ToString());
        }
        Assert.False(chart.IsCopyAllowed("Upgrade today - Last Chance!"));
    }
}
