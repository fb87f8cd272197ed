/*
 * Wraps one Cache<TItemKey> so callers work only with TItem values and never pass a type argument
 * per call. Every member except Name forwards to that inner cache, so the default settings,
 * entries and locking all belong to it. The synchronous methods and the async getters reach the
 * same entries, so an item added with AddOrUpdate can be returned by a later GetOrAddAsync without
 * running its getter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenriTia.ConcurrentAsyncCache.Specialized;

/// <summary>
/// This type mirrors behavior of <see cref="Cache{TKey}"/>, but the generic types are
/// used in such a way that the caller only sees the item objects as the value, and not
/// any additional type.
/// </summary>
/// <typeparam name="TItemKey"></typeparam>
/// <typeparam name="TItem"></typeparam>
public class ItemCache<TItemKey, TItem>
{
    /// <summary>
    /// Holds all cached state; this wrapper keeps nothing else apart from Name.
    /// </summary>
    private readonly Cache<TItemKey> _cache;

    public ItemCache()
    {
        this._cache = new Cache<TItemKey>();
    }

    /// <summary>
    /// Kept on the wrapper itself and never passed to the inner cache.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Each Default property reads and writes the inner cache's setting, so a change affects later
    /// calls through any member of this wrapper.
    /// </summary>
    public TimeSpan? DefaultNullExpiration
    {
        get => this._cache.DefaultNullExpiration;
        set => this._cache.DefaultNullExpiration = value;
    }

    public TimeSpan? DefaultExpiration
    {
        get => this._cache.DefaultExpiration;
        set => this._cache.DefaultExpiration = value;
    }

    public TimeSpan? DefaultErrorExpiration
    {
        get => this._cache.DefaultErrorExpiration;
        set => this._cache.DefaultErrorExpiration = value;
    }

    public TimeSpan? DefaultTimeout
    {
        get => this._cache.DefaultTimeout;
        set => this._cache.DefaultTimeout = value;
    }

    public bool DefaultGetStaleIfExpired
    {
        get => this._cache.DefaultGetStaleIfExpired;
        set => this._cache.DefaultGetStaleIfExpired = value;
    }

    public bool DefaultGetStaleOnFailedReload
    {
        get => this._cache.DefaultGetStaleOnFailedReload;
        set => this._cache.DefaultGetStaleOnFailedReload = value;
    }

    public DateTimeOffset? DefaultForceReloadBefore
    {
        get => this._cache.DefaultForceReloadBefore;
        set => this._cache.DefaultForceReloadBefore = value;
    }

    public void Clear() => this._cache.Clear();

    public bool Any() => this._cache.Any();

    /// <summary>
    /// Returns a fresh list, so changing it leaves the cache untouched.
    /// </summary>
    public List<TItemKey> Keys => this._cache.Keys.ToList();

    /// <summary>
    /// The key snapshot is taken when the property is read, but the lookups run lazily as the
    /// caller enumerates. For example, with keys A and B, if B is removed before enumeration
    /// reaches it, only A's item is yielded.
    /// </summary>
    public IEnumerable<TItem> Items =>
        // Materialize keys first to avoid enumeration issues
        this._cache.Keys.ToList()
            .SelectMany(key => this._cache.TryGet(key, out TItem item) ? new[] { item } : []) // skip keys that got removed or expired
            .OfType<TItem>(); // filter out nulls

    public bool TryAdd(TItemKey key, TItem value, TimeSpan? expiration = null)
        => this._cache.TryAdd(key, value, expiration);

    /// <summary>
    /// A null getStaleIfExpired is passed through unchanged for the inner cache to resolve.
    /// </summary>
    public bool TryGet(TItemKey key, out TItem res, bool? getStaleIfExpired = null)
        => this._cache.TryGet(key, out res, getStaleIfExpired);

    public bool TryRemove(TItemKey key, out TItem res)
        => this._cache.TryRemove(key, out res);

    public TItem AddOrUpdate(TItemKey key, TItem value, TimeSpan? expiration = null)
        => this._cache.AddOrUpdate(key, value, expiration);

    public Task<TItem> GetOrAddAsync(
        TItemKey key,
        Func<CancellationToken, Task<TItem>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = default,
        TimeSpan? timeout = default,
        DateTimeOffset? forceReloadBefore = default)
    {
        // Arguments are forwarded in the inner signature's order, so a parameter added here must
        // be matched there.
        return this._cache.GetOrAddAsync(
            key, getter, expiration, errorExpiration, nullExpiration,
            getStaleIfExpired, cancellationToken, timeout, forceReloadBefore);
    }

    /// <summary>
    /// Unlike GetOrAddAsync, this takes no forceReloadBefore argument.
    /// </summary>
    public Task<TItem> AddOrUpdateAsync(
        TItemKey key,
        Func<CancellationToken, Task<TItem>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = default,
        TimeSpan? timeout = default)
    {
        return this._cache.AddOrUpdateAsync(
            key, getter, expiration, errorExpiration, nullExpiration,
            getStaleIfExpired, cancellationToken, timeout);
    }
}
