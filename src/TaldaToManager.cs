/*
 * Manages the signed-in session. SignInAsync runs the browser authorization, trades the code for a
 * BAS token through AuthClient, writes the token, refresh token and account JSON to storage, and
 * seeds the entitlement cache. RestoreAsync reloads the BAS from storage on launch and checks it
 * with whoami, while SignOutAsync deletes all of it. Session data lives in fields exposed as
 * bindable properties, and one semaphore makes the three lifecycle methods run one at a time.
 * Entitlement, token, checkout and portal calls read cachedBas, so SignInAsync or RestoreAsync has
 * to succeed first.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TaldaTo;

/// <summary>
/// Central facade for the entire TaldaTo flow.
///
/// Public surface:
/// <list type="bullet">
///   <item><description><see cref="SignInAsync"/> / <see cref="RestoreAsync"/> / <see cref="SignOutAsync"/> — session lifecycle.</description></item>
///   <item><description><see cref="GetEntitlementsAsync"/> / <see cref="HasEntitlementAsync"/> — entitlements with cache.</description></item>
///   <item><description><see cref="OpenCheckoutAsync"/> / <see cref="GetSubscriptionPortalUrlAsync"/> / <see cref="PollPostCheckoutAsync"/> — Paddle.</description></item>
/// </list>
///
/// <para>
/// <see cref="INotifyPropertyChanged"/> is implemented for data binding. The
/// manager itself never requires a specific dispatcher.
/// </para>
/// </summary>
public sealed class TaldaToManager : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Storage keys for the BAS token, the refresh token and the account JSON. SignOutAsync removes
    /// all three, so any new key here must also be removed there.
    /// </summary>
    private const string BasKey = "bas.v1";
    private const string RefreshKey = "refresh.v1";
    private const string AccountKey = "account.v1";

    private readonly LanvabexConfig config;
    private readonly ILanvabexStorage storage;
    private readonly HttpClient http;
    /// <summary>
    /// True only when the constructor created the HttpClient itself. DisposeAsync disposes only
    /// that client and leaves a client passed in by the caller open.
    /// </summary>
    private readonly bool ownsHttp;
    private readonly Internal.AuthClient authClient;
    private readonly OAuthClient oauthClient;
    private readonly EntitlementCache entitlementCache;
    private readonly DPoPSigner dpopSigner;
    private readonly ActivationStateMachine stateMachine;

    // Session state — serialized via SemaphoreSlim
    private readonly SemaphoreSlim sessionLock = new(1, 1);

    /// <summary>
    /// Backing fields for the bindable properties below. Write them through the properties so that
    /// PropertyChanged is raised.
    /// </summary>
    private State currentState = State.SignedOut;
    private TaldaTo? account;
    private IReadOnlyList<Entitlement> entitlements = [];
    private ActivationState activationState = ActivationState.PendingUserAction;
    private LibVersionPolicy? libVersionPolicy;

    // Secret material — in-memory cache, read from storage
    private string? cachedBas;
    private string? cachedRefreshToken;

    public TaldaToManager(LanvabexConfig config)
        : this(config, storage: null, http: null, dpopSigner: null) { }

    public TaldaToManager(LanvabexConfig config, ILanvabexStorage? storage, HttpClient? http)
        : this(config, storage, http, dpopSigner: null) { }

    /// <summary>
    /// Without a signer argument, a new DPoPSigner is created here. CreateAsync instead passes the
    /// signer returned by DPoPSigner.LoadOrCreateAsync on the same storage.
    /// </summary>
    public TaldaToManager(
        LanvabexConfig config,
        ILanvabexStorage? storage,
        HttpClient? http,
        DPoPSigner? dpopSigner)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        // Falls back to the factory's default store for config.AppSlug when no storage is given.
        this.storage = storage ?? LanvabexStorageFactory.CreateDefault(config.AppSlug);

        if (http is null)
        {
            this.http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            this.ownsHttp = true;
        }
        else
        {
            this.http = http;
            this.ownsHttp = false;
        }

        this.dpopSigner = dpopSigner ?? new DPoPSigner();
        // AuthClient receives OnDeprecationPolicy as a callback, which is the only path that
        // updates LibVersionPolicy and raises DeprecationNoticeReceived.
        this.authClient = new Internal.AuthClient(this.http, config, OnDeprecationPolicy, this.dpopSigner);
        this.oauthClient = new OAuthClient(config);
        this.entitlementCache = new EntitlementCache(this.storage, config.AppSlug);
        this.stateMachine = new ActivationStateMachine();
    }

    /// <summary>
    /// Async factory that loads or creates the DPoP key before constructing
    /// the manager.
    /// </summary>
    public static async Task<TaldaToManager> CreateAsync(
        LanvabexConfig config,
        ILanvabexStorage? storage = null,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The same storage instance goes to both the signer and the manager, so the device key and
        // the session secrets live in one store.
        var effectiveStorage = storage ?? LanvabexStorageFactory.CreateDefault(config.AppSlug);
        var signer = await DPoPSigner.LoadOrCreateAsync(effectiveStorage, ct).ConfigureAwait(false);
        return new TaldaToManager(config, effectiveStorage, http, signer);
    }

    public enum State
    {
        SignedOut,
        SigningIn,
        SignedIn,
        Failed,
    }

    // ── INotifyPropertyChanged ──────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<LibVersionPolicy>? DeprecationNoticeReceived;
    /// <summary>
    /// Subscriptions are passed on to the entitlement cache, so handlers run when the cache raises
    /// the event, as EmitOfflineServed does in GetEntitlementsAsync.
    /// </summary>
    public event EventHandler<OfflineEntitlementEventArgs>? OfflineEntitlementServed
    {
        add => entitlementCache.OfflineEntitlementServed += value;
        remove => entitlementCache.OfflineEntitlementServed -= value;
    }

    // ── Public properties ───────────────────────────────────────────────────

    public State CurrentState
    {
        get => currentState;
        private set => SetField(ref currentState, value);
    }

    public TaldaTo? Account
    {
        get => account;
        private set => SetField(ref account, value);
    }

    public IReadOnlyList<Entitlement> Entitlements
    {
        get => entitlements;
        private set => SetField(ref entitlements, value);
    }

    public ActivationState ActivationState
    {
        get => activationState;
        private set => SetField(ref activationState, value);
    }

    public LibVersionPolicy? LibVersionPolicy
    {
        get => libVersionPolicy;
        private set => SetField(ref libVersionPolicy, value);
    }

    /// <summary>DPoP JWK thumbprint of the user's device key.</summary>
    public string DpopJktThumbprint => dpopSigner.JktThumbprint;

    /// <summary>
    /// Public access to the activation state machine.
    /// </summary>
    public ActivationStateMachine StateMachine => stateMachine;

    // ── Session lifecycle ───────────────────────────────────────────────────

    public async Task<TaldaTo> SignInAsync(CancellationToken ct = default, OAuthClient.ProviderHint? provider = null)
    {
        await sessionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Both states change while the lock is held, so bound UI sees SigningIn until the
            // exchange ends or fails.
            CurrentState = State.SigningIn;
            ActivationState = ActivationState.PendingUserAction;

            // 1. OAuth PKCE exchange
            var authResult = await oauthClient.AuthorizeAsync(ct, provider).ConfigureAwait(false);

            // 2. Exchange authorization code for BAS + refresh token
            var bas = await authClient.ExchangeAuthCodeAsync(
                authResult.Code,
                authResult.CodeVerifier,
                ct,
                redirectUri: authResult.RedirectUri.ToString()).ConfigureAwait(false);

            // 3. Persist secrets
            await PersistSessionAsync(bas, ct).ConfigureAwait(false);

            // 4. Resolve account identity from the BAS response
            var resolvedAccount = new TaldaTo
            {
                TaldaToId = bas.TaldaToId,
                Email = bas.Email,
                FetchedAt = DateTimeOffset.UtcNow,
            };

            Account = resolvedAccount;
            // Account is set before the entitlements and the SignedIn state, so a PropertyChanged
            // handler for Account still sees State.SigningIn.
            await ApplyEntitlementsFromBasAsync(bas, ct).ConfigureAwait(false);

            CurrentState = State.SignedIn;
            // Example: a BAS response with one active entitlement gives EntitlementFreshValid, and
            // an empty list gives EntitlementNone.
            ActivationState = bas.ActiveEntitlements.Count > 0
                ? ActivationState.EntitlementFreshValid
                : ActivationState.EntitlementNone;

            return resolvedAccount;
        }
        catch
        {
            // Any failure, including cancellation, sets both states to failed and rethrows the
            // original exception to the caller.
            CurrentState = State.Failed;
            ActivationState = ActivationState.Failed;
            throw;
        }
        finally
        {
            sessionLock.Release();
        }
    }

    public async Task<TaldaTo?> RestoreAsync(CancellationToken ct = default)
    {
        await sessionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Step 1: try to load the BAS from secure storage
            var basBytes = await storage.GetSecretAsync(BasKey, ct).ConfigureAwait(false);
            // With no stored BAS, the state machine moves from Idle on AppLaunchedNoSession and
            // null is returned without any network call.
            if (basBytes is null)
            {
                ActivationState = stateMachine.Next(ActivationState.Idle, ActivationEvent.AppLaunchedNoSession,
                    new ActivationContext(BasPresent: false, EntitlementCachePresent: false));
                CurrentState = State.SignedOut;
                return null;
            }

            // Decoded as UTF-8 to match the encoding PersistSessionAsync used when writing the
            // token.
            cachedBas = Encoding.UTF8.GetString(basBytes);
            ActivationState = stateMachine.Next(ActivationState.Idle, ActivationEvent.AppLaunched,
                new ActivationContext(BasPresent: true, EntitlementCachePresent: false));

            // Step 2: whoami to check if BAS is still valid
            try
            {
                // whoami both validates the token and returns the account, which replaces the
                // Account value.
                var whoami = await authClient.WhoamiAsync(cachedBas, ct).ConfigureAwait(false);
                Account = whoami;
                ActivationState = stateMachine.Next(ActivationState, ActivationEvent.BasFound, null);
                CurrentState = State.SignedIn;

                // Serve cached entitlements immediately
                await TryServeCachedEntitlementsAsync(ct).ConfigureAwait(false);
                // Background refresh
                _ = RefreshEntitlementsInBackgroundAsync();
                // The cached entitlements are served before this returns; the refresh is started
                // without being awaited and waits for the session lock, so it runs after this
                // returns. Both catch their own exceptions, and the background refresh passes no
                // cancellation token.
                return Account;
            }
            catch (LanvabexApiException ex) when (ex.StatusCode == 401)
            {
                // BAS expired/revoked — clear secrets
                cachedBas = null;
                // Only a 401 is treated as an ended session: the BAS is dropped from memory and
                // storage. Other API or network errors propagate out of RestoreAsync.
                await storage.RemoveSecretAsync(BasKey, ct).ConfigureAwait(false);
                ActivationState = stateMachine.Next(ActivationState, ActivationEvent.BasInvalid, null);
                CurrentState = State.SignedOut;
                return null;
            }
        }
        finally
        {
            sessionLock.Release();
        }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        await sessionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Storage is cleared before memory. If a removal throws, the fields below keep their
            // values and the exception propagates.
            await storage.RemoveSecretAsync(BasKey, ct).ConfigureAwait(false);
            await storage.RemoveSecretAsync(RefreshKey, ct).ConfigureAwait(false);
            await storage.RemoveSecretAsync(AccountKey, ct).ConfigureAwait(false);
            await entitlementCache.InvalidateAsync(ct).ConfigureAwait(false);

            cachedBas = null;
            cachedRefreshToken = null;
            Account = null;
            Entitlements = [];
            CurrentState = State.SignedOut;
            ActivationState = ActivationState.PendingUserAction;
        }
        finally
        {
            sessionLock.Release();
        }
    }

    // ── Entitlements ────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<Entitlement>> GetEntitlementsAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        // A fresh cache entry is published first, so bound UI has data even if the network call
        // below fails. A stale entry is ignored here.
        if (!forceRefresh)
        {
            var cached = await entitlementCache.GetCachedAsync(dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
            if (cached is not null && !EntitlementCache.IsStale(cached.CachedAt, DateTimeOffset.UtcNow))
            {
                Entitlements = cached.Entitlements;
            }
        }

        // Without a BAS there is no server call, so a signed-out caller gets whatever Entitlements
        // already holds, which may be the cached list just applied.
        if (cachedBas is null)
        {
            return Entitlements;
        }

        try
        {
            var accountEntitlements = await authClient.GetEntitlementsAsync(cachedBas, ct).ConfigureAwait(false);

            // Map each active lookup key to a local Entitlement carrying the
            // subscription's expiry and store.
            var active = accountEntitlements.ActiveEntitlements
                .Select(k => new Entitlement
                {
                    LookupKey = k,
                    ExpiresAt = accountEntitlements.Subscription?.ExpiresAt,
                    Store = accountEntitlements.Subscription?.Platform,
                })
                .ToList();

            // On success the server list replaces both memory and cache. Example: active keys a
            // and b give two entitlements that share the subscription's ExpiresAt and Platform.
            Entitlements = active;
            await entitlementCache.UpdateAsync(active, dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
            ActivationState = active.Count > 0
                ? ActivationState.EntitlementFreshValid
                : ActivationState.EntitlementNone;
            return active;
        }
        catch (LanvabexApiException)
        {
            // Fall back to cache
            var cached = await entitlementCache.GetCachedAsync(dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
            // Only API errors fall back here. The cache is read again and served only if it is not
            // stale, which sets EntitlementCachedValid and raises the offline event; otherwise the
            // original exception is rethrown.
            if (cached is not null && !EntitlementCache.IsStale(cached.CachedAt, DateTimeOffset.UtcNow))
            {
                Entitlements = cached.Entitlements;
                ActivationState = ActivationState.EntitlementCachedValid;
                entitlementCache.EmitOfflineServed(cached);
                return cached.Entitlements;
            }
            throw;
        }
    }

    /// <summary>
    /// Full account + entitlement info for the signed-in account.
    /// </summary>
    public async Task<AccountEntitlements> GetAccountEntitlementsAsync(CancellationToken ct = default)
    {
        if (cachedBas is null)
        {
            throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
        }

        return await authClient.GetAccountEntitlementsAsync(cachedBas, ct).ConfigureAwait(false);
    }

    // ── AppData token ───────────────────────────────────────────────────────

    /// <summary>
    /// Fetch the AppData JWT for cross-service calls.
    /// </summary>
    public async Task<string> GetAppDataTokenAsync(CancellationToken ct = default)
    {
        if (cachedBas is null)
        {
            throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
        }

        return await authClient.GetAppDataTokenAsync(cachedBas, ct).ConfigureAwait(false);
    }

    public async Task<bool> HasEntitlementAsync(string lookupKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(lookupKey);
        // A non-empty in-memory list is used without a network call. Only an empty list triggers
        // GetEntitlementsAsync, which may go to the server.
        var list = Entitlements.Count > 0 ? Entitlements : await GetEntitlementsAsync(ct: ct).ConfigureAwait(false);
        // An active lanvabex_premium entitlement satisfies any requested key, while a matching but
        // inactive entitlement does not.
        return list.Any(e => e.Active && (string.Equals(e.LookupKey, lookupKey, StringComparison.Ordinal)
                                        || string.Equals(e.LookupKey, "lanvabex_premium", StringComparison.Ordinal)));
    }

    // ── Paddle checkout ─────────────────────────────────────────────────────

    public async Task<string> OpenCheckoutAsync(PaddlePlan plan, CancellationToken ct = default)
    {
        // The signed-in check runs before plan validation, so a signed-out call with a null plan
        // throws InvalidOperationException.
        if (cachedBas is null)
        {
            throw new InvalidOperationException("Not signed in. Call SignInAsync first.");
        }
        ArgumentNullException.ThrowIfNull(plan);

        var session = await authClient.CreateCheckoutSessionAsync(cachedBas, plan, ct).ConfigureAwait(false);
        // Activation stays pending until PollPostCheckoutAsync sees the purchase or runs out of
        // attempts.
        ActivationState = ActivationState.PostCheckoutActivation;
        return session.CheckoutUrl;
    }

    public async Task<string> GetSubscriptionPortalUrlAsync(CancellationToken ct = default)
    {
        if (cachedBas is null)
        {
            throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
        }
        var session = await authClient.CreateSubscriptionPortalSessionAsync(cachedBas, ct).ConfigureAwait(false);
        return session.Url;
    }

    // ── Post-checkout polling ───────────────────────────────────────────────

    public async Task<bool> PollPostCheckoutAsync(string expectedLookupKey, CancellationToken ct = default)
    {
        // The state machine supplies the retry budget. If it has none for PostCheckoutActivation,
        // the fallback budget built here is used.
        var budget = stateMachine.GetRetryBudget(ActivationState.PostCheckoutActivation)
            ?? new RetryBudget(30, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8), 1.5);
        ActivationState = ActivationState.PostCheckoutActivation;

        for (var attempt = 0; attempt < budget.MaxRetries; attempt++)
        {
            // Cancellation is checked on each round and also interrupts the delay. It surfaces as
            // an OperationCanceledException rather than a false result.
            ct.ThrowIfCancellationRequested();

            try
            {
                var accountEntitlements = await authClient.GetEntitlementsAsync(cachedBas, ct).ConfigureAwait(false);
                // Success means the expected key or lanvabex_premium is active. The list then holds
                // bare lookup keys, without the expiry or store that GetEntitlementsAsync sets.
                if (accountEntitlements.ActiveEntitlements.Contains(expectedLookupKey, StringComparer.Ordinal) ||
                    accountEntitlements.ActiveEntitlements.Contains("lanvabex_premium", StringComparer.Ordinal))
                {
                    Entitlements = accountEntitlements.ActiveEntitlements.Select(k => new Entitlement { LookupKey = k }).ToList();
                    await entitlementCache.UpdateAsync(Entitlements, dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
                    ActivationState = ActivationState.EntitlementFreshValid;
                    return true;
                }
            }
            catch (LanvabexApiException)
            {
                // Transient — continue polling
            }

            // An API error uses up an attempt just like an unmatched response, and a delay also
            // follows the last attempt before the loop ends.
            await Task.Delay(budget.BackoffFor(attempt), ct).ConfigureAwait(false);
        }

        // Using up every attempt returns false and sets ActivationState.Failed.
        ActivationState = ActivationState.Failed;
        return false;
    }

    // ── Internal ─────────────────────────────────────────────────────────────

    private async Task PersistSessionAsync(BasResponse bas, CancellationToken ct)
    {
        // Memory is updated before storage, so if a write fails this process still holds the token
        // for the current run.
        var tokenValue = bas.Token;
        cachedBas = tokenValue;
        await storage.SetSecretAsync(BasKey, Encoding.UTF8.GetBytes(tokenValue), ct).ConfigureAwait(false);

        // An empty or missing refresh token is not written.
        if (!string.IsNullOrEmpty(bas.RefreshToken))
        {
            cachedRefreshToken = bas.RefreshToken;
            await storage.SetSecretAsync(RefreshKey, Encoding.UTF8.GetBytes(bas.RefreshToken), ct).ConfigureAwait(false);
        }

        // Persist account identity as JSON for cross-launch restore
        var accountData = new TaldaTo
        {
            TaldaToId = bas.TaldaToId,
            Email = bas.Email,
            FetchedAt = DateTimeOffset.UtcNow,
        };
        // Serialized with AccountJsonContext metadata, so the stored JSON uses the property names
        // declared on TaldaTo.
        var accountJson = JsonSerializer.SerializeToUtf8Bytes(accountData, AccountJsonContext.Default.TaldaTo);
        await storage.SetSecretAsync(AccountKey, accountJson, ct).ConfigureAwait(false);
    }

    private async Task ApplyEntitlementsFromBasAsync(BasResponse bas, CancellationToken ct)
    {
        // Entitlements from the token response go directly into memory and to the cache, together
        // with the DPoP thumbprint.
        Entitlements = bas.ActiveEntitlements;
        await entitlementCache.UpdateAsync(bas.ActiveEntitlements, dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
    }

    private async Task TryServeCachedEntitlementsAsync(CancellationToken ct)
    {
        try
        {
            var cached = await entitlementCache.GetCachedAsync(dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
            // A cache read error or a stale entry is ignored, and state changes only when a fresh
            // entry exists.
            if (cached is not null && !EntitlementCache.IsStale(cached.CachedAt, DateTimeOffset.UtcNow))
            {
                Entitlements = cached.Entitlements;
                ActivationState = ActivationState.EntitlementCachedValid;
            }
        }
        catch
        {
            // Best-effort
        }
    }

    private async Task RefreshEntitlementsInBackgroundAsync()
    {
        try
        {
            // forceRefresh skips the cached pass and goes to the server. Failures, including
            // rethrows from the fallback, are swallowed. The session lock keeps a sign-out from
            // running while the refresh is out, so its answer never outlives the session.
            await sessionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await GetEntitlementsAsync(forceRefresh: true).ConfigureAwait(false);
            }
            finally
            {
                sessionLock.Release();
            }
        }
        catch
        {
            // Background refresh failures don't crash the session
        }
    }

    private void OnDeprecationPolicy(LibVersionPolicy policy)
    {
        // The property is set before the event, so handlers that read LibVersionPolicy see the new
        // policy.
        LibVersionPolicy = policy;
        DeprecationNoticeReceived?.Invoke(this, policy);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing and return false, using the type's default equality. The
        // event is raised on whichever thread set the property, often a thread-pool thread after
        // ConfigureAwait(false).
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // The semaphore is disposed as well, so no lifecycle method can be called after this.
        if (ownsHttp) http.Dispose();
        dpopSigner.Dispose();
        sessionLock.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
