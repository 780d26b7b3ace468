using System.Text;
using System.Text.Json;
using TaldaTo.Stubs;

namespace TaldaTo.Tests;

/// <summary>Each job of the manager, as an app joins it, against the account-service stand-in.</summary>
public class TaldaToManagerTests : IClassFixture<AccountServiceFixture>
{
    private readonly AccountService service;
    /// <summary>
    /// xUnit builds this class anew for each test, so each test starts with empty storage.
    /// </summary>
    private readonly ILanvabexStorage storage = TestStorage.Create();

    public TaldaToManagerTests(AccountServiceFixture fixture)
    {
        service = fixture.Service;
        // Each test signs in a new, unpaid account.
        service.Store.Accounts.Clear();
    }

    [Fact]
    public async Task SignInStoresTheSessionAndSeedsTheCache()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);

        var account = await manager.SignInAsync();

        Assert.Equal("user@example.test", account.Email);
        Assert.Equal(service.Store.Accounts["user@example.test"].TaldaToId, account.TaldaToId);
        Assert.Equal(TaldaToManager.State.SignedIn, manager.CurrentState);
        Assert.Equal(ActivationState.EntitlementNone, manager.ActivationState);
        Assert.True(service.Store.Sessions.ContainsKey(Encoding.UTF8.GetString((await storage.GetSecretAsync("bas.v1"))!)));
        // account.v1 holds the account as JSON with the snake_case key taldato_id.
        Assert.Equal(account.TaldaToId, JsonDocument.Parse((await storage.GetSecretAsync("account.v1"))!).RootElement.GetProperty("taldato_id").GetString());
        // The cache is keyed by app slug and the manager's DPoP thumbprint; an empty list rather
        // than null shows that sign-in seeded it.
        var cached = await new EntitlementCache(storage, "test-app").GetCachedAsync(manager.DpopJktThumbprint);
        Assert.Empty(cached!.Entitlements);
    }

    [Fact]
    public async Task RestoreBringsTheSessionBackThroughWhoami()
    {
        await using var first = await AccountServiceFixture.CreateManagerAsync(service, storage);
        var signedIn = await first.SignInAsync();

        // A second manager over the same storage has only the stored BAS to go on and gets the
        // account back through whoami.
        await using var second = await AccountServiceFixture.CreateManagerAsync(service, storage);
        var restored = await second.RestoreAsync();

        Assert.Equal(signedIn.TaldaToId, restored!.TaldaToId);
        Assert.Equal(TaldaToManager.State.SignedIn, second.CurrentState);
    }

    [Fact]
    public async Task RestoreWithoutAKnownBasGivesNull()
    {
        await using var empty = await AccountServiceFixture.CreateManagerAsync(service, storage);
        Assert.Null(await empty.RestoreAsync());
        Assert.Equal(TaldaToManager.State.SignedOut, empty.CurrentState);

        await storage.SetSecretAsync("bas.v1", "revoked-bas"u8.ToArray());
        await using var unknown = await AccountServiceFixture.CreateManagerAsync(service, storage);
        Assert.Null(await unknown.RestoreAsync());
        Assert.Null(await storage.GetSecretAsync("bas.v1"));
    }

    [Fact]
    public async Task SignOutClearsStorageAndMemory()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        await manager.SignInAsync();

        await manager.SignOutAsync();

        Assert.Null(manager.Account);
        Assert.Equal(TaldaToManager.State.SignedOut, manager.CurrentState);
        Assert.Null(await storage.GetSecretAsync("bas.v1"));
        Assert.Null(await storage.GetSecretAsync("account.v1"));
        // A new manager after sign-out finds nothing to restore.
        await using var later = await AccountServiceFixture.CreateManagerAsync(service, storage);
        Assert.Null(await later.RestoreAsync());
    }

    [Fact]
    public async Task EntitlementsFollowBilling()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        var account = await manager.SignInAsync();

        Assert.Empty(await manager.GetEntitlementsAsync());
        Assert.False(await manager.HasEntitlementAsync("pro"));

        MarkPaid(account.TaldaToId, "lanvabex_premium");
        var paid = await manager.GetEntitlementsAsync(forceRefresh: true);

        Assert.Equal("lanvabex_premium", Assert.Single(paid).LookupKey);
        // "pro" is expected to be met by the lanvabex_premium entitlement, so HasEntitlementAsync
        // does more than compare lookup keys.
        Assert.True(await manager.HasEntitlementAsync("pro"));
        Assert.Equal(ActivationState.EntitlementFreshValid, manager.ActivationState);
    }

    [Fact]
    public async Task ServiceErrorServesTheFreshCache()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        await manager.SignInAsync();
        OfflineEntitlementEventArgs? served = null;
        manager.OfflineEntitlementServed += (_, e) => served = e;

        // With every session dropped, the refresh gets a 401; the list cached at sign-in is still
        // within its 72 hours, so it is served and the event is raised.
        RevokeSessions();
        var entitlements = await manager.GetEntitlementsAsync(forceRefresh: true);

        Assert.Empty(entitlements);
        Assert.Equal("test-app", served!.AppSlug);
        Assert.Equal(ActivationState.EntitlementCachedValid, manager.ActivationState);
    }

    [Fact]
    public async Task AccountEntitlementsAndAppDataTokenComeFromTheService()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        // Both calls throw before any sign-in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.GetAccountEntitlementsAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.GetAppDataTokenAsync());
        var account = await manager.SignInAsync();

        var overview = await manager.GetAccountEntitlementsAsync();
        var token = await manager.GetAppDataTokenAsync();

        Assert.Equal(account.TaldaToId, overview.TaldaToId);
        Assert.Null(overview.Subscription);
        Assert.NotEmpty(token);
    }

    [Fact]
    public async Task CheckoutAndPortalGiveUrlsOfTheService()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        await manager.SignInAsync();

        var checkout = await manager.OpenCheckoutAsync(new PaddlePlan { Plan = "pro-monthly", PriceId = "pri_pro" });
        var portal = await manager.GetSubscriptionPortalUrlAsync();

        Assert.StartsWith(new Uri(service.BaseAddress, "/checkout/").ToString(), checkout);
        Assert.Equal(ActivationState.PostCheckoutActivation, manager.ActivationState);
        Assert.StartsWith(new Uri(service.BaseAddress, "/portal/").ToString(), portal);
        var error = await Assert.ThrowsAsync<LanvabexApiException>(() => manager.OpenCheckoutAsync(new PaddlePlan { Plan = "" }));
        Assert.Equal(400, error.StatusCode);
    }

    [Fact]
    public async Task PollAfterCheckoutSeesThePurchase()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        var account = await manager.SignInAsync();
        await manager.OpenCheckoutAsync(new PaddlePlan { Plan = "pro-monthly" });

        // The purchase lands 700 ms after the poll starts, so the poll succeeds only if it checks
        // again after that delay.
        var paying = Task.Delay(700).ContinueWith(_ => MarkPaid(account.TaldaToId, "pro"));
        Assert.True(await manager.PollPostCheckoutAsync("pro"));
        // Awaiting the marking task makes sure the write has finished before the assertions.
        await paying;

        Assert.Equal(ActivationState.EntitlementFreshValid, manager.ActivationState);
        Assert.True(await manager.HasEntitlementAsync("pro"));
    }

    [Fact]
    public async Task PollGivesUpWhenThePurchaseNeverArrives()
    {
        await using var manager = await AccountServiceFixture.CreateManagerAsync(service, storage);
        await manager.SignInAsync();

        // Nothing is ever paid, so the poll runs out, returns false and leaves the state at
        // Failed.
        Assert.False(await manager.PollPostCheckoutAsync("pro"));
        Assert.Equal(ActivationState.Failed, manager.ActivationState);
    }

    [Fact]
    public async Task DeprecationHeaderReachesTheAppAndAnOldClientIsRefused()
    {
        await using var deprecating = await AccountServiceFixture.StartAsync(Path.GetTempFileName(),
            "library; min-version=\"2.0.0\"; message=\"Please upgrade\"");
        await storage.SetSecretAsync("bas.v1", "some-bas"u8.ToArray());
        await using var current = await AccountServiceFixture.CreateManagerAsync(deprecating, storage, clientVersion: "2.1.0");
        LibVersionPolicy? notice = null;
        current.DeprecationNoticeReceived += (_, policy) => notice = policy;

        await current.RestoreAsync();

        Assert.Equal("2.0.0", notice!.MinVersion);
        // The policy passed to the event is the same object the manager then exposes.
        Assert.Same(notice, current.LibVersionPolicy);
        // The last restore deleted the unknown BAS, so it is written again so that the next
        // restore sends a request.
        await storage.SetSecretAsync("bas.v1", "some-bas"u8.ToArray());
        await using var old = await AccountServiceFixture.CreateManagerAsync(deprecating, storage, clientVersion: "1.9.0");
        var killed = await Assert.ThrowsAsync<LanvabexClientKilledException>(() => old.RestoreAsync());
        Assert.True(killed.Policy!.RequiresUpgrade);
    }

    /// <summary>What only test code does: writes a purchase into the stand-in's store.</summary>
    private void MarkPaid(string taldaToId, string lookupKey)
    {
        // Single throws unless exactly one account has the ID; the constructor's clear keeps it to
        // the current test's account.
        var account = service.Store.Accounts.Values.Single(a => a.TaldaToId == taldaToId);
        account.Subscription = new SubscriptionStatus { ExpiresAt = DateTimeOffset.UtcNow.AddDays(30), Platform = "paddle" };
        account.ActiveEntitlements = [lookupKey];
    }

    /// <summary>
    /// Dropping every session makes each stored BAS unknown, so every signed-in call gets a 401.
    /// </summary>
    private void RevokeSessions() => service.Store.Sessions.Clear();
}
