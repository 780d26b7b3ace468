/*
 * Stores entitlements through EntitlementCache over test storage, then checks the read-back, that
 * changed bytes are rejected and removed, that slug and thumbprint must both match, and the
 * 72-hour freshness boundary.
 */
using System.Text;

namespace TaldaTo.Tests;

public class EntitlementCacheTests
{
    /// <summary>
    /// The storage key the cache writes to, so the tests can read and change the raw bytes.
    /// </summary>
    private const string CacheKey = "entitlement_cache.v1";
    /// <summary>
    /// A fixed instant lets CachedAt and the staleness boundary be compared exactly through
    /// ManualClock.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task UpdateThenReadGivesTheListBack()
    {
        var cache = new EntitlementCache(TestStorage.Create(), "app", new ManualClock(T0));

        await cache.UpdateAsync([new Entitlement { LookupKey = "pro", Store = "paddle" }], "jkt-1");
        var cached = await cache.GetCachedAsync("jkt-1");

        Assert.NotNull(cached);
        Assert.Equal(T0, cached.CachedAt);
        var entitlement = Assert.Single(cached.Entitlements);
        Assert.Equal(("pro", "paddle"), (entitlement.LookupKey, entitlement.Store));
    }

    [Theory]
    [InlineData("\"pro\"", "\"max\"")]
    [InlineData("{", "[")]
    public async Task ChangedBytesReadAsAMissAndAreRemoved(string from, string to)
    {
        var storage = TestStorage.Create();
        var cache = new EntitlementCache(storage, "app");
        await cache.UpdateAsync([new Entitlement { LookupKey = "pro" }]);
        var stored = Encoding.UTF8.GetString((await storage.GetSecretAsync(CacheKey))!);
        await storage.SetSecretAsync(CacheKey, Encoding.UTF8.GetBytes(stored.Replace(from, to)));

        Assert.Null(await cache.GetCachedAsync());
        // A rejected entry is also deleted from storage, not just skipped.
        Assert.Null(await storage.GetSecretAsync(CacheKey));
    }

    [Fact]
    public async Task AnotherSlugOrThumbprintReadsAsAMiss()
    {
        var storage = TestStorage.Create();
        await new EntitlementCache(storage, "app").UpdateAsync([new Entitlement { LookupKey = "pro" }], "jkt-1");

        // The same storage read with another app slug is a miss, as is a read with another
        // thumbprint; only the pair that wrote the entry hits.
        Assert.Null(await new EntitlementCache(storage, "other-app").GetCachedAsync("jkt-1"));
        Assert.Null(await new EntitlementCache(storage, "app").GetCachedAsync("jkt-2"));
        Assert.NotNull(await new EntitlementCache(storage, "app").GetCachedAsync("jkt-1"));
    }

    [Fact]
    public async Task EntryIsFreshForExactly72Hours()
    {
        var clock = new ManualClock(T0);
        var cache = new EntitlementCache(TestStorage.Create(), "app", clock);
        await cache.UpdateAsync([]);

        clock.Now = T0 + TimeSpan.FromHours(72);
        // At exactly 72 hours the entry still counts as fresh; one tick later it is stale, so the
        // limit is inclusive.
        Assert.False(await cache.IsStaleAsync());
        clock.Now += TimeSpan.FromTicks(1);
        Assert.True(await cache.IsStaleAsync());
    }
}
