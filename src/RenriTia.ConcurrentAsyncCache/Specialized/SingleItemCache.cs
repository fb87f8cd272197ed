using RenriTia.ConcurrentAsyncCache.Strategies;

namespace RenriTia.ConcurrentAsyncCache.Specialized;
/// <summary>
/// Holds one value under the fixed key 0 of a private Cache&lt;int&gt;. Every setting below
/// forwards to that inner cache, so nothing is stored twice or drifts between the two.
/// GetOrAddAsync keeps a live value, while AddOrUpdateAsync replaces it. After GetOrAddAsync
/// returns "a", a second GetOrAddAsync still returns "a", and AddOrUpdateAsync returns "c".
/// </summary>
public class SingleItemCache<TItem>
{
    /// <summary>
    /// Only the key 0 is ever passed to this cache, so Any and Clear act on that single entry.
    /// </summary>
    private readonly Cache<int> _cache;

    public SingleItemCache()
    {
        // Each instance gets its own inner cache, so two SingleItemCache objects never see each
        // other's item. Defaults start as the inner cache's own, since none are set here.
        _cache = new Cache<int>();
    }

    /// <summary>
    /// Kept on this wrapper only and never passed to the inner cache.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>The default expiration interval to use for null items when calling async methods where one is not provided.
    /// <para>Can be null, in which case the <see cref="DefaultErrorExpiration"/> will be used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used, otherwise the cache entry will not expire and can only be evicted manually or stale-cached.</para></summary>
    public TimeSpan? DefaultNullExpiration
    {
        // There is no backing field here. The value lives in the inner cache, which resolves it
        // for calls that leave nullExpiration null.
        get => _cache.DefaultNullExpiration;
        set => _cache.DefaultNullExpiration = value;
    }

    /// <summary>The default expiration interval to use for any item when calling async methods where one is not provided.
    /// <para>Can be null, in which case <see cref="DefaultNullExpiration"/> and <see cref="DefaultErrorExpiration"/> will
    /// reside outside the cache forever or until manually evicted or stale-cached.</para></summary>
    public TimeSpan? DefaultExpiration
    {
        // Governs AddOrUpdate as well as the async methods when no expiration is given. Set to 30
        // ms before AddOrUpdate("e"), TryGet returns false 150 ms later.
        get => _cache.DefaultExpiration;
        set => _cache.DefaultExpiration = value;
    }

    /// <summary>Failure results (exceptions) that are cached stay stale for this period.
    /// If not set, <see cref="DefaultExpiration"/> is used.</summary>
    public TimeSpan? DefaultErrorExpiration
    {
        // For a null result the summaries give the order nullExpiration, then errorExpiration,
        // then expiration, falling back to these defaults at each step.
        get => _cache.DefaultErrorExpiration;
        set => _cache.DefaultErrorExpiration = value;
    }

    /// <summary>Defines how long other callers should wait for a pending task before timing out and invoking the getter again.
    /// When using <see cref="PopulationStrategy.LimitToTimeFrame"/> this is also the maximum time that the initial caller will wait.
    /// <para>If null, the waiting period is forever unless a <see cref="CancellationToken"/> is provided per call.</para></summary>
    public TimeSpan? DefaultTimeout
    {
        // This bounds waiters on another caller's pending load. With LimitToTimeFrame it also
        // bounds the first caller.
        get => _cache.DefaultTimeout;
        set => _cache.DefaultTimeout = value;
    }

    /// <summary>If true, permits callers to get expired but non-evicted cache entries possibly while they're being reloaded.</summary>
    public bool DefaultGetStaleIfExpired
    {
        // The per-call getStaleIfExpired argument overrides this when it is not null.
        get => _cache.DefaultGetStaleIfExpired;
        set => _cache.DefaultGetStaleIfExpired = value;
    }

    /// <summary>The default value for whether stale data will be returned to getter callers if a reload attempt fails.</summary>
    public bool DefaultGetStaleOnFailedReload
    {
        get => _cache.DefaultGetStaleOnFailedReload;
        set => _cache.DefaultGetStaleOnFailedReload = value;
    }

    /// <summary>If set, any hit to a value that was populated before this time will discard that value and reload it.
    /// This can be used to force all loads or reloads after the previously populated value to be fresh.</summary>
    public DateTimeOffset? DefaultForceReloadBefore
    {
        // A time later than an entry's population forces the next GetOrAddAsync to call its
        // getter. For example, UtcNow plus one second makes a value stored now count as older.
        get => _cache.DefaultForceReloadBefore;
        set => _cache.DefaultForceReloadBefore = value;
    }

    /// <summary>Immediately clears all cache entries and pending statuses of the cache.
    /// Getter calls with pending tasks will continue to run, but their values will not be cached.
    /// Handle this situation with care to avoid excess redundancy at startup or other high-stress periods.</summary>
    public void Clear() => _cache.Clear();

    /// <summary>Returns whether or not this cache contains any populated (not pending, not failed) values.</summary>
    public bool Any() => _cache.Any();

    /// <summary>Attempts to read the single cached item for this cache.</summary>
    /// <param name="getStaleIfExpired">Any value set here overrides <see cref="DefaultGetStaleIfExpired" />. If the result is true, some callers may access expired but non-discarded cache value. Marking this flag true
    /// can significantly increase yield and also improve performance by removing blocks related to cache updating.</param>
    public bool TryGet(out TItem? res, bool? getStaleIfExpired = null) => _cache.TryGet(0, out res, getStaleIfExpired);

    /// <summary>Sets the cache value for this cache.</summary>
    /// <param name="value">The cache value for this cache.</param>
    /// <param name="expiration">Defines how long to keep the single item cached.
    /// Set zero to leave it cached forever (subject to all other cache-clearing rules), or leave null to default to <see cref="DefaultExpiration"/>.</param>
    public TItem? AddOrUpdate(TItem value, TimeSpan? expiration = null) => _cache.AddOrUpdate(0, value, expiration);

    /// <summary>Gets the single populated item in this cache asynchronously, adding it first from the provided getter if there's currently nothing in the cache for it.
    /// The most appropriate get/add method to use when populating fairly static items and objects likely to be read far more often than they are updated,
    /// similar to .NET's LazyThreadSafetyMode.ExecutionAndPublication. </summary>
    /// <param name="getter">What to call to get the value to add.</param>
    /// <param name="expiration">If the provided getter returns an object, this defines how long it will stay in the cache.</param>
    /// <param name="errorExpiration">Failure results (exceptions) that are cached stay stale for this period. If not set, <see cref="DefaultExpiration"/> is used.</param>
    /// <param name="nullExpiration">The duration to leave this item in the cache if results from it are null. If not set, <see cref="DefaultErrorExpiration"/> is used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used.</param>
    /// <param name="getStaleIfExpired">If true, when the cache entry for this key is expired, getter callers will be immediately handed the previous value while
    /// the getter is re-called (stale-while-revalidate). The current value is only evicted if the getter returns null.</param>
    /// <param name="cancellationToken">Optional CancellationToken to flow through the getter call. Cancellation does not evict any cache entries or pending cache entry statuses.</param>
    /// <param name="timeout">Defines how long other callers should wait for an existing pending task before timing out and invoking the getter again.
    /// When using <see cref="PopulationStrategy.LimitToTimeFrame"/> this is also the maximum time that the initial caller will wait.
    /// <para>If null, the waiting period is forever unless a <see cref="CancellationToken"/> is provided per call.</para></param>
    /// <param name="forceReloadBefore">If newer than when the currently cached value was populated, forces a reload of the cache value.</param>
    public Task<TItem?> GetOrAddAsync(Func<CancellationToken, Task<TItem?>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null,
        DateTimeOffset? forceReloadBefore = null) => _cache.GetOrAddAsync(0, getter, expiration, errorExpiration, nullExpiration, getStaleIfExpired, cancellationToken, timeout, forceReloadBefore);

    /// <summary>Asynchronously Adds or Updates the single value in the cache, overwriting the old one if there is one.</summary>
    /// <param name="getter">What to call to get the value to add.</param>
    /// <param name="expiration">If the provided getter returns an object, this defines how long it will stay in the cache.</param>
    /// <param name="errorExpiration">Failure results (exceptions) that are cached stay stale for this period. If not set, <see cref="DefaultExpiration"/> is used.</param>
    /// <param name="nullExpiration">The duration to leave this item in the cache if results from it are null. If not set, <see cref="DefaultErrorExpiration"/> is used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used.</param>
    /// <param name="getStaleIfExpired">If true, when the cache entry for this key is expired, getter callers will be immediately handed the previous value while the getter is re-called (stale-while-revalidate). The current value is only evicted if the getter returns null.</param>
    /// <param name="cancellationToken">Optional CancellationToken to flow through the getter call. Cancellation does not evict any cache entries or pending cache entry statuses.</param>
    /// <param name="timeout">Defines how long other callers should wait for an existing pending task before timing out and invoking the getter again.
    /// When using <see cref="PopulationStrategy.LimitToTimeFrame"/> this is also the maximum time that the initial caller will wait.
    /// <para>If null, the waiting period is forever unless a <see cref="CancellationToken"/> is provided per call.</para></param>
    public Task<TItem?> AddOrUpdateAsync(Func<CancellationToken, Task<TItem?>> getter, TimeSpan? expiration = null, TimeSpan? errorExpiration = null, TimeSpan? nullExpiration = null, bool? getStaleIfExpired = null, CancellationToken? cancellationToken = null, TimeSpan? timeout = null) => _cache.AddOrUpdateAsync(0, getter, expiration, errorExpiration, nullExpiration, getStaleIfExpired, cancellationToken, timeout);
}
