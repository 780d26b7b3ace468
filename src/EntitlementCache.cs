/*
 * Keeps one HMAC-signed entitlement list in secret storage and gives it back only when its
 * signature, app slug and optional key thumbprint all match. UpdateAsync stamps the list with the
 * clock's time and gets or creates an HMAC key in the same storage. It then signs the app, time,
 * thumbprint and entitlements and stores the JSON. GetCachedAsync reverses these steps and deletes
 * entries that fail to parse or verify. Staleness compares the stored time with a 72-hour window,
 * and the offline event is raised only through EmitOfflineServed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaldaTo.Internal;

namespace TaldaTo;

[JsonSerializable(typeof(EntitlementCache.CachePayload))]
internal sealed partial class EntitlementCacheJsonContext : JsonSerializerContext;

/// <summary>
/// Raised when <see cref="EntitlementCache"/> serves entitlements older than its
/// <see cref="EntitlementCache.FreshWindow"/>. Lets a client surface "showing offline
/// entitlements, last refreshed X ago".
/// </summary>
public sealed class OfflineEntitlementEventArgs : EventArgs
{
    public EntitlementCache.CachedEntitlements Served { get; }
    public string AppSlug { get; }

    /// <summary>
    /// Carries the entry that was served and the slug of the cache that served it.
    /// </summary>
    public OfflineEntitlementEventArgs(EntitlementCache.CachedEntitlements served, string appSlug)
    {
        Served = served;
        AppSlug = appSlug;
    }
}

/// <summary>
/// Time-stamped, HMAC-signed cache of the last entitlement list returned by the server.
/// Tampering with the cached bytes breaks the HMAC and forces a cache miss.
/// </summary>
public sealed class EntitlementCache
{
    /// <summary>
    /// Both storage keys are fixed, so every cache on the same storage shares one entry and one
    /// HMAC key. A cache for a different slug sees another app's entry as a miss but does not
    /// delete it.
    /// </summary>
    private const string CacheKey = "entitlement_cache.v1";
    private const string HmacKey = "entitlement_cache.hmac.v1";
    private readonly ILanvabexStorage storage;
    private readonly string appSlug;
    private readonly TimeProvider clock;
    /// <summary>
    /// An entry cached at 10:00 is still fresh exactly 72 hours later, because the staleness check
    /// uses strictly greater; one tick past that it is stale.
    /// </summary>
    public static readonly TimeSpan FreshWindow = TimeSpan.FromHours(72);
    public EntitlementCache(ILanvabexStorage storage, string appSlug, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        this.storage = storage;
        this.appSlug = appSlug;
        // Without a clock argument the system clock is used; passing a TimeProvider lets tests
        // drive both timestamps and staleness.
        this.clock = clock ?? TimeProvider.System;
    }
    public event EventHandler<OfflineEntitlementEventArgs>? OfflineEntitlementServed;
    /// <summary>
    /// Returns null for a missing entry, unreadable JSON, a bad signature, another app's entry or a
    /// thumbprint mismatch. Only parse and signature failures remove the stored bytes, and a null
    /// expectedJkt skips the thumbprint check.
    /// </summary>
    public async Task<CachedEntitlements?> GetCachedAsync(string? expectedJkt = null,
        CancellationToken ct = default)
    {
        byte[]? cacheBytes = await this.storage.GetSecretAsync(CacheKey, ct).ConfigureAwait(false);
        if (cacheBytes is null)
        {
            return null;
        }
        CachePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize(cacheBytes, EntitlementCacheJsonContext.Default.CachePayload);
        }
        catch (JsonException)
        {
            await this.storage.RemoveSecretAsync(CacheKey, ct).ConfigureAwait(false);
            return null;
        }
        // A stored JSON literal null deserializes to null and reads as a miss without being
        // deleted.
        if (payload is null)
        {
            return null;
        }
        // This call may create and store a new key. If the old key was lost or had the wrong
        // length, every existing entry then fails verification and is removed below.
        byte[] hmacKey = await this.GetOrCreateHmacKeyAsync(ct).ConfigureAwait(false);
        string expectedSig = ComputeSignature(payload, hmacKey);
        // FixedTimeEquals takes time that does not depend on where the bytes differ, and it
        // returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(payload.Signature),
                Encoding.ASCII.GetBytes(expectedSig)))
        {
            await this.storage.RemoveSecretAsync(CacheKey, ct).ConfigureAwait(false);
            return null;
        }
        if (!string.Equals(payload.AppSlug, this.appSlug, StringComparison.Ordinal))
        {
            return null;
        }
        if (expectedJkt is not null &&
            !string.Equals(payload.DpopJktThumbprint, expectedJkt, StringComparison.Ordinal))
        {
            return null;
        }
        return new CachedEntitlements(payload.Entitlements, payload.CachedAt, payload.DpopJktThumbprint,
            payload.Signature);
    }
    public async Task UpdateAsync(IReadOnlyList<Entitlement> entitlements, string? dpopJkt = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entitlements);
        DateTimeOffset now = this.clock.GetUtcNow();
        // Signature starts empty because ComputeSignature never reads it; the real value is set
        // afterwards on a copy made with `with`.
        CachePayload payload = new CachePayload
        {
            AppSlug = this.appSlug, Entitlements = entitlements, CachedAt = now, DpopJktThumbprint = dpopJkt,
            Signature = string.Empty
        };
        byte[] hmacKey = await this.GetOrCreateHmacKeyAsync(ct).ConfigureAwait(false);
        string signature = ComputeSignature(payload, hmacKey);
        payload = payload with
        {
            Signature = signature
        };
        byte[] cacheBytes = JsonSerializer.SerializeToUtf8Bytes(payload, EntitlementCacheJsonContext.Default.CachePayload);
        await this.storage.SetSecretAsync(CacheKey, cacheBytes, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Removes only the entry; the HMAC key stays, so later updates keep using it.
    /// </summary>
    public Task InvalidateAsync(CancellationToken ct = default)
    {
        return this.storage.RemoveSecretAsync(CacheKey, ct);
    }
    public async Task<bool> IsStaleAsync(CancellationToken ct = default)
    {
        CachedEntitlements? cached = await this.GetCachedAsync(null, ct).ConfigureAwait(false);
        // A missing or rejected entry counts as stale. No thumbprint is checked here, so an entry
        // bound to any key can count as fresh.
        return cached == null || this.clock.GetUtcNow() - cached.CachedAt > FreshWindow;
    }
    /// <summary>
    /// Lets callers test a timestamp without touching storage; a null window falls back to
    /// FreshWindow.
    /// </summary>
    public static bool IsStale(DateTimeOffset cachedAt, DateTimeOffset now, TimeSpan? freshWindow = null)
    {
        return now - cachedAt > (freshWindow ?? FreshWindow);
    }
    private async Task<byte[]> GetOrCreateHmacKeyAsync(CancellationToken ct)
    {
        byte[]? existing = await this.storage.GetSecretAsync(HmacKey, ct).ConfigureAwait(false);
        // A stored key of any length other than 32 bytes is replaced, and the replacement makes
        // every previously signed entry fail verification.
        if (existing is not null && existing.Length == 32)
        {
            return existing;
        }
        byte[] fresh = RandomNumberGenerator.GetBytes(32);
        await this.storage.SetSecretAsync(HmacKey, fresh, ct).ConfigureAwait(false);
        return fresh;
    }
    private static string ComputeSignature(CachePayload payload, byte[] hmacKey)
    {
        // Everything but the signature is signed, serialized with default options under the C#
        // property names rather than the snake_case stored names. Adding, renaming or reordering
        // these fields changes every signature and turns existing entries into misses.
        var unsignedPayload = new
        {
            payload.AppSlug, payload.CachedAt, payload.DpopJktThumbprint, payload.Entitlements
        };
        byte[] unsignedJson = JsonSerializer.SerializeToUtf8Bytes(unsignedPayload);
        byte[] mac = HMACSHA256.HashData(hmacKey, unsignedJson);
        // This text is what the stored sig holds and what GetCachedAsync compares as ASCII bytes.
        return PKCE.Base64UrlEncode(mac);
    }
    /// <summary>
    /// Raises OfflineEntitlementServed tagged with this cache's slug; nothing happens when no
    /// handler is attached.
    /// </summary>
    internal void EmitOfflineServed(CachedEntitlements served)
    {
        this.OfflineEntitlementServed?.Invoke(this, new OfflineEntitlementEventArgs(served, this.appSlug));
    }
    /// <summary>
    /// Shape of the stored JSON; the attribute names are what is on disk, so changing them makes
    /// older entries fail to load or verify.
    /// </summary>
    internal sealed record CachePayload
    {
        [JsonPropertyName("app_slug")]
        public required string AppSlug { get; init; }
        [JsonPropertyName("entitlements")]
        public required IReadOnlyList<Entitlement> Entitlements { get; init; }
        [JsonPropertyName("cached_at")]
        public required DateTimeOffset CachedAt { get; init; }
        [JsonPropertyName("dpop_jkt")]
        public string? DpopJktThumbprint { get; init; }
        [JsonPropertyName("sig")]
        public required string Signature { get; init; }
    }
    /// <summary>
    /// Leaves out the app slug because GetCachedAsync returns only entries whose slug matches this
    /// cache.
    /// </summary>
    public sealed record CachedEntitlements(IReadOnlyList<Entitlement> Entitlements, DateTimeOffset CachedAt,
        string? DpopJktThumbprint, string Signature);
}
