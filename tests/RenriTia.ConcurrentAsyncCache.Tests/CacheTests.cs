/*
 * Exercises Cache<string> through xUnit facts, each building its own cache so no state is shared
 * between tests. Timing checks store entries for Short, then wait PastShort so the expiration has
 * passed. Concurrency checks hold a factory open on a TaskCompletionSource gate, so callers can be
 * observed while a load is pending and then released in a chosen order. The facts cover add, read,
 * update and remove, type-checked reads, key states, single-flight loading, caching of null
 * results and failures, stale fallbacks, timeouts, cancellation, clearing, forced reloads and the
 * plain-factory overloads.
 */
using RenriTia.ConcurrentAsyncCache;
using RenriTia.ConcurrentAsyncCache.Strategies;
using Xunit;

namespace RenriTia.ConcurrentAsyncCache.Tests;

public class CacheTests
{
    /// <summary>
    /// 30 ms against the 150 ms wait in PastShort leaves a 120 ms margin for timer and scheduler
    /// jitter.
    /// </summary>
    static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);

    // comfortably longer than Short, so a value stored for Short has expired
    static Task PastShort() => Task.Delay(150);

    /// <summary>
    /// Throws synchronously rather than returning a faulted task; the tests still expect a
    /// CacheOperationFailedException with this InvalidOperationException as its inner exception.
    /// </summary>
    static Task<string> Fail(CancellationToken _) => throw new InvalidOperationException("boom");

    [Fact]
    public void StoresReadsUpdatesAndRemovesValues()
    {
        var cache = new Cache<string>();

        Assert.True(cache.TryAdd("k", "one"));
        // TryAdd on a key that already holds a live value returns false and leaves "one" in place.
        Assert.False(cache.TryAdd("k", "two"));
        Assert.True(cache.TryGet("k", out string value));
        Assert.Equal("one", value);

        // AddOrUpdate returns the value it stored, overwriting what TryAdd put there.
        Assert.Equal("three", cache.AddOrUpdate("k", "three"));
        Assert.True(cache.TryGet("k", out value));
        Assert.Equal("three", value);

        Assert.True(cache.TryRemove("k", out value));
        Assert.Equal("three", value);
        Assert.False(cache.TryGet("k", out value));
        Assert.False(cache.TryRemove("k", out value));
    }

    [Fact]
    public async Task ExpiredValuesAreHiddenUnlessStaleIsAskedForAndCanBeReplaced()
    {
        var cache = new Cache<string>();
        cache.TryAdd("k", "old", Short);
        await PastShort();

        // Once Short has lapsed a default read hides the entry, but the value is still held:
        // asking for stale returns "old", and so does a plain read once DefaultGetStaleIfExpired
        // is on.
        Assert.False(cache.TryGet("k", out string value));
        Assert.True(cache.TryGet("k", out value, getStaleIfExpired: true));
        Assert.Equal("old", value);
        cache.DefaultGetStaleIfExpired = true;
        Assert.True(cache.TryGet("k", out value));

        // TryAdd succeeds over an expired entry, so an expired key counts as free; the explicit
        // false then overrides the default set above and still finds the live "new".
        Assert.True(cache.TryAdd("k", "new"));
        Assert.True(cache.TryGet("k", out value, getStaleIfExpired: false));
        Assert.Equal("new", value);
    }

    [Fact]
    public async Task ReadingAsTheWrongTypeThrowsOrReturnsFalse()
    {
        var cache = new Cache<string>();
        cache.TryAdd("k", "text");

        // The message must name the key and both full type names.
        var error = Assert.Throws<CacheInvalidCastException>(() => cache.TryGet("k", out int _));
        Assert.Contains("k", error.Message);
        Assert.Contains("System.String", error.Message);
        Assert.Contains("System.Int32", error.Message);
        // With throwIfWrongType: false, each read and remove path reports failure instead of
        // throwing.
        Assert.False(cache.TryGet("k", out int _, throwIfWrongType: false));
        await Assert.ThrowsAsync<CacheInvalidCastException>(() => cache.TryGetAsync<int>("k"));
        Assert.False((await cache.TryGetAsync<int>("k", throwIfWrongType: false)).Success);
        await Assert.ThrowsAsync<CacheInvalidCastException>(() => cache.GetOrAddAsync("k", _ => Task.FromResult(1)));
        Assert.Throws<CacheInvalidCastException>(() => cache.TryRemove("k", out int _));
        // Re-adding makes sure a string is stored however the throwing TryRemove left the key; the
        // result is not checked.
        cache.TryAdd("k", "text");
        Assert.False(cache.TryRemove("k", out int _, throwIfWrongType: false));
    }

    [Fact]
    public async Task ReportsKeyStatesAndEmpties()
    {
        var cache = new Cache<string>();
        Assert.Equal(CacheEntryState.None, cache.GetKeyState("k"));
        Assert.False(cache.Any());

        // The gate keeps the factory's task incomplete, so the key can be seen as Pending before
        // SetResult lets the load finish.
        var gate = new TaskCompletionSource<string>();
        var load = cache.GetOrAddAsync("k", _ => gate.Task);
        Assert.Equal(CacheEntryState.Pending, cache.GetKeyState("k"));
        gate.SetResult("v");
        await load;
        Assert.Equal(CacheEntryState.Populated, cache.GetKeyState("k"));
        Assert.True(cache.ContainsKey("k"));

        // A failed load leaves a Failed entry that ContainsKey does not count, yet it still
        // appears in Keys below.
        await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddAsync("bad", Fail));
        Assert.Equal(CacheEntryState.Failed, cache.GetKeyState("bad"));
        Assert.False(cache.ContainsKey("bad"));

        // An expired value whose reload fails moves from PopulatedExpired to FailedExpired, not to
        // Failed.
        cache.AddOrUpdate("old", "v", Short);
        await PastShort();
        Assert.Equal(CacheEntryState.PopulatedExpired, cache.GetKeyState("old"));
        await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddAsync("old", Fail));
        Assert.Equal(CacheEntryState.FailedExpired, cache.GetKeyState("old"));

        Assert.Equal(new[] { "bad", "k", "old" }, cache.Keys.OrderBy(k => k));
        Assert.True(cache.Any());
        cache.Clear();
        Assert.False(cache.Any());
        Assert.Equal(CacheEntryState.None, cache.GetKeyState("k"));
    }

    [Fact]
    public async Task LoadsOnceForConcurrentCallersAndReloadsAfterExpiration()
    {
        var cache = new Cache<string>();
        var calls = 0;
        var gate = new TaskCompletionSource<string>();
        // Appending the call count shows which load produced a value: "v1" for the first, "v2" for
        // the reload.
        async Task<string> Factory(CancellationToken _)
        {
            Interlocked.Increment(ref calls);
            return await gate.Task + calls;
        }

        // All ten callers start before the gate opens, so they share one pending load: calls ends
        // at 1 and every caller gets "v1".
        var callers = Enumerable.Range(0, 10).Select(_ => cache.GetOrAddAsync("k", Factory, expiration: Short)).ToList();
        gate.SetResult("v");
        Assert.All(await Task.WhenAll(callers), v => Assert.Equal("v1", v));
        Assert.Equal(1, calls);

        // After Short lapses the next call reloads, and the call after it returns "v2" without
        // running the factory a third time.
        await PastShort();
        Assert.Equal("v2", await cache.GetOrAddAsync("k", Factory));
        Assert.Equal("v2", await cache.GetOrAddAsync("k", Factory));
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task NullResultIsCachedUnderTheNullExpiration()
    {
        var cache = new Cache<string>();
        var calls = 0;
        Task<string> Factory(CancellationToken _) { calls++; return Task.FromResult<string>(null); }

        // A null result is cached like any other: the second call skips the factory, and TryGet
        // reports true with a null value.
        Assert.Null(await cache.GetOrAddAsync("k", Factory));
        Assert.Null(await cache.GetOrAddAsync("k", Factory));
        Assert.Equal(1, calls);
        Assert.True(cache.TryGet("k", out string value));
        Assert.Null(value);

        // The hour-long expiration is ignored for a null result, which lapses after
        // nullExpiration; the reload brings calls to 3 (one for "k", two for "short").
        await cache.GetOrAddAsync("short", Factory, expiration: TimeSpan.FromHours(1), nullExpiration: Short);
        await PastShort();
        Assert.Equal(CacheEntryState.PopulatedExpired, cache.GetKeyState("short"));
        await cache.GetOrAddAsync("short", Factory);
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task FactoryFailureIsWrappedAndCachedForTheErrorExpiration()
    {
        var cache = new Cache<string>();
        var calls = 0;
        Task<string> Failing(CancellationToken t) { calls++; return Fail(t); }

        // The second call gets the same wrapped error while calls stays 1, so the failure itself
        // is cached.
        var error = await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddAsync("k", Failing));
        Assert.IsType<InvalidOperationException>(error.InnerException);
        error = await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddAsync("k", Failing));
        Assert.IsType<InvalidOperationException>(error.InnerException);
        Assert.Equal(1, calls);

        await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddAsync("short", Failing, errorExpiration: Short));
        await PastShort();
        Assert.Equal("ok", await cache.GetOrAddAsync("short", _ => Task.FromResult("ok")));

        // With DefaultErrorExpiration null the failure is not cached, so the next call runs its
        // factory at once.
        cache.DefaultErrorExpiration = null;
        await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddAsync("uncached", Failing));
        Assert.Equal("ok", await cache.GetOrAddAsync("uncached", _ => Task.FromResult("ok")));
    }

    [Fact]
    public async Task FailedReloadCanHandBackThePreviousValue()
    {
        var cache = new Cache<string>();
        cache.AddOrUpdate("k", "old", Short);
        await PastShort();
        Assert.Equal("old", await cache.GetOrAddAsync("k", Fail, getStaleIfExpired: true));

        // a caller waiting on another caller's reload gets the previous value when its timeout lapses
        cache.AddOrUpdate("slow", "old", Short);
        await PastShort();
        var gate = new TaskCompletionSource<string>();
        var reload = cache.GetOrAddAsync("slow", _ => gate.Task);
        // This caller waits on the reload still held by the gate; its 50 ms timeout lapses and it
        // gets the stale "old", while the first caller's reload still ends with "new".
        Assert.Equal("old", await cache.GetOrAddAsync("slow", Fail, getStaleIfExpired: true, timeout: TimeSpan.FromMilliseconds(50)));
        gate.SetResult("new");
        Assert.Equal("new", await reload);

        cache.AddOrUpdate("live", "old");
        // AddOrUpdateAsync reloads even a live value, and by default its failure propagates;
        // DefaultGetStaleOnFailedReload makes it return the previous "old" instead.
        await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.AddOrUpdateAsync("live", Fail));
        cache.AddOrUpdate("live", "old");
        cache.DefaultGetStaleOnFailedReload = true;
        Assert.Equal("old", await cache.AddOrUpdateAsync("live", Fail));
    }

    [Fact]
    public async Task TimeoutOrCancellationEndsTheLoad()
    {
        var cache = new Cache<string>();
        // Ends only when its token is cancelled, so the cache's timeout or cancellation is the
        // only way out.
        static async Task<string> Endless(CancellationToken token)
        {
            await Task.Delay(Timeout.Infinite, token);
            return "never";
        }

        cache.DefaultTimeout = TimeSpan.FromMilliseconds(50);
        await Assert.ThrowsAsync<CacheOperationCancelledException>(() => cache.GetOrAddAsync("default", Endless));

        using var cts = new CancellationTokenSource(50);
        // The token cancels at 50 ms, long before the one-minute timeout, so cancellation alone
        // ends the load.
        await Assert.ThrowsAsync<CacheOperationCancelledException>(() => cache.GetOrAddAsync("token", Endless, cancellationToken: cts.Token, timeout: TimeSpan.FromMinutes(1)));

        // a caller waiting on another caller's load is bound by its own timeout
        var gate = new TaskCompletionSource<string>();
        var load = cache.GetOrAddAsync("k", _ => gate.Task, timeout: TimeSpan.FromMinutes(1));
        // Only this caller's 50 ms wait on the pending load ends; the original load still
        // completes with "v".
        await Assert.ThrowsAsync<CacheOperationCancelledException>(() => cache.GetOrAddAsync("k", Endless, timeout: TimeSpan.FromMilliseconds(50)));
        gate.SetResult("v");
        Assert.Equal("v", await load);
    }

    [Fact]
    public async Task ClearingDuringALoadReleasesItsCallers()
    {
        var cache = new Cache<string>();
        var gate = new TaskCompletionSource<string>();
        var load = cache.GetOrAddAsync("k", _ => gate.Task);

        // The gate is never completed, so without the cancellation from Clear this caller would
        // hang; afterwards the key loads afresh.
        cache.Clear();
        await Assert.ThrowsAsync<CacheOperationCancelledException>(() => load);
        Assert.Equal("fresh", await cache.GetOrAddAsync("k", _ => Task.FromResult("fresh")));
    }

    [Fact]
    public async Task ForcedReloadReplacesALiveValue()
    {
        var cache = new Cache<string>();
        cache.AddOrUpdate("k", "old");
        Assert.Equal("new", await cache.AddOrUpdateAsync("k", _ => Task.FromResult("new")));
        Assert.True(cache.TryGet("k", out string value));
        Assert.Equal("new", value);

        // A cutoff a minute in the past leaves the value just loaded in place; a cutoff one second
        // ahead forces a reload, and so does DefaultForceReloadBefore when no argument is passed.
        Assert.Equal("new", await cache.GetOrAddAsync("k", _ => Task.FromResult("ignored"), forceReloadBefore: DateTimeOffset.UtcNow.AddMinutes(-1)));
        Assert.Equal("newer", await cache.GetOrAddAsync("k", _ => Task.FromResult("newer"), forceReloadBefore: DateTimeOffset.UtcNow.AddSeconds(1)));
        cache.DefaultForceReloadBefore = DateTimeOffset.UtcNow.AddSeconds(1);
        Assert.Equal("newest", await cache.GetOrAddAsync("k", _ => Task.FromResult("newest")));
    }

    [Fact]
    public async Task TryGetAsyncWaitsForTheLoadInFlight()
    {
        var cache = new Cache<string>();
        Assert.False((await cache.TryGetAsync<string>("k")).Success);

        var gate = new TaskCompletionSource<string>();
        var load = cache.GetOrAddAsync("k", _ => gate.Task);
        var read = cache.TryGetAsync<string>("k");
        // With a load pending, the read stays incomplete until the gate opens, then yields (true,
        // "v").
        Assert.False(read.IsCompleted);
        gate.SetResult("v");

        Assert.Equal((true, "v"), await read);
        await load;
    }

#pragma warning disable CS0612 // the plain-factory overloads are obsolete but still served
    [Fact]
    public async Task PlainFactoriesHonourTheGivenExpiration()
    {
        var cache = new Cache<string>();
        // Every overload form is given Short as its expiration, so all four keys must be
        // PopulatedExpired after PastShort.
        Assert.Equal("A", await cache.GetOrAddAsync("a", () => "A", Short));
        Assert.Equal("B", await cache.GetOrAddAsync("b", () => Task.FromResult("B"), Short));
        Assert.Equal("C", await cache.GetOrAddAsync("c", () => "C", Short, null, TimeSpan.FromSeconds(5)));
        using var cts = new CancellationTokenSource();
        Assert.Equal("D", await cache.GetOrAddAsync("d", () => Task.FromResult("D"), Short, cts.Token));

        await PastShort();
        foreach (var key in new[] { "a", "b", "c", "d" })
        {
            Assert.Equal(CacheEntryState.PopulatedExpired, cache.GetKeyState(key));
        }
    }

    [Fact]
    public async Task ThreadStrategyCancelsAFactoryThatOutlivesTheTimeout()
    {
        var cache = new Cache<string> { CancellationStrategy = new ThreadTaskRunStrategy() };

        // The factory blocks its thread for a second and sees no token, yet under this strategy
        // the 50 ms timeout still ends the call, and the cache goes on loading other keys.
        await Assert.ThrowsAsync<CacheOperationCancelledException>(() => cache.GetOrAddAsync("k", () => { Thread.Sleep(1000); return "late"; }, null, null, TimeSpan.FromMilliseconds(50)));
        Assert.Equal("A", await cache.GetOrAddAsync("a", () => Task.FromResult("A"), null, null, TimeSpan.FromSeconds(5)));
    }
#pragma warning restore CS0612
}
