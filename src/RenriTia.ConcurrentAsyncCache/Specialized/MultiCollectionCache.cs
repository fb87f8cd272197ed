using RenriTia.ConcurrentAsyncCache.Strategies;
using System.Collections.Concurrent;

namespace RenriTia.ConcurrentAsyncCache.Specialized;

/// <summary>
/// Items live in one cache and collections in another, as lists holding references to item
/// instances, with a map from item key to collection key. Cached lists are shared and mutated in
/// place by item updates. Every change and every snapshot of a list locks on the list itself, and
/// callers only ever receive copies.
/// </summary>
public class MultiCollectionCache<TItemKey, TCollectionKey, TItem>
    where TItem : class
{
    private readonly Cache<TItemKey> _itemCache;
    private readonly Cache<TCollectionKey> _collectionCache;
    /// <summary>
    /// An entry exists only for keys last stored with a non-null item. Storing null or removing a
    /// key drops it, so a collection never keeps a member for a key that resolves to nothing.
    /// </summary>
    private readonly ConcurrentDictionary<TItemKey, TCollectionKey> _itemToCollectionMap; // required, because reverse lookup isn't a
                                                                                          // natural capability of the item cache.
    private Func<TItem, TItemKey> GetItemKey;
    private Func<TItem, TCollectionKey> GetCollectionKeyFromItem;

    public MultiCollectionCache(Func<TItem, TItemKey> getItemKey, Func<TItem, TCollectionKey> getCollectionKeyFromItem)
    {
        GetItemKey = getItemKey;
        GetCollectionKeyFromItem = getCollectionKeyFromItem;
        _itemCache = new Cache<TItemKey>();
        _collectionCache = new Cache<TCollectionKey>();
        _itemToCollectionMap = new ConcurrentDictionary<TItemKey, TCollectionKey>();
    }

    public string? Name { get; set; }

    /// <summary>Defines the behavior of this cache when encountering a null item in a collection or provided item.</summary>
    public NullItemBehavior NullItemBehavior { get; set; } = NullItemBehavior.Throw;

    /// <summary>The default expiration interval to use for null items when calling async methods where one is not provided.
    /// <para>Can be null, in which case the <see cref="DefaultErrorExpiration"/> will be used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used, otherwise the cache entry will not expire and can only be evicted manually or stale-cached.</para></summary>
    public TimeSpan? DefaultNullExpiration
    {
        get => _itemCache.DefaultNullExpiration;
        // The setter writes both caches, but the getter reads only the item cache. The two stay
        // equal only while they are set through this class. The same holds for the properties
        // below.
        set { _itemCache.DefaultNullExpiration = value; _collectionCache.DefaultNullExpiration = value; }
    }

    /// <summary>The default expiration interval to use for any item when calling async methods where one is not provided.
    /// <para>Can be null, in which case <see cref="DefaultNullExpiration"/> and <see cref="DefaultErrorExpiration"/> will
    /// reside outside the cache forever or until manually evicted or stale-cached.</para></summary>
    public TimeSpan? DefaultExpiration
    {
        get => _itemCache.DefaultExpiration;
        set { _itemCache.DefaultExpiration = value; _collectionCache.DefaultExpiration = value; }
    }

    /// <summary>Failure results (exceptions) that are cached stay stale for this period.
    /// If not set, <see cref="DefaultExpiration"/> is used.</summary>
    public TimeSpan? DefaultErrorExpiration
    {
        get => _itemCache.DefaultErrorExpiration;
        set { _itemCache.DefaultErrorExpiration = value; _collectionCache.DefaultErrorExpiration = value; }
    }

    /// <summary>Defines how long other callers should wait for a pending task before timing out and invoking the getter again.
    /// When using <see cref="PopulationStrategy.LimitToTimeFrame"/> this is also the maximum time that the initial caller will wait.
    /// <para>If null, the waiting period is forever unless a <see cref="CancellationToken"/> is provided per call.</para></summary>
    public TimeSpan? DefaultTimeout
    {
        get => _itemCache.DefaultTimeout;
        set { _itemCache.DefaultTimeout = value; _collectionCache.DefaultTimeout = value; }
    }

    /// <summary>If true, permits callers to get expired but non-evicted cache entries possibly while they're being reloaded.</summary>
    public bool DefaultGetStaleIfExpired
    {
        get => _itemCache.DefaultGetStaleIfExpired;
        set { _itemCache.DefaultGetStaleIfExpired = value; _collectionCache.DefaultGetStaleIfExpired = value; }
    }

    /// <summary>The default value for whether stale data will be returned to getter callers if a reload attempt fails.</summary>
    public bool DefaultGetStaleOnFailedReload
    {
        get => _itemCache.DefaultGetStaleOnFailedReload;
        set { _itemCache.DefaultGetStaleOnFailedReload = value; _collectionCache.DefaultGetStaleOnFailedReload = value; }
    }

    /// <summary>If set, any hit to a value that was populated before this time will discard that value and reload it.
    /// This can be used to force all loads or reloads after the previously populated value to be fresh.</summary>
    public DateTimeOffset? DefaultForceReloadBefore
    {
        get => _itemCache.DefaultForceReloadBefore;
        set { _itemCache.DefaultForceReloadBefore = value; _collectionCache.DefaultForceReloadBefore = value; }
    }

    /// <summary>Immediately clears all cache entries and pending statuses of the cache.
    /// Getter calls with pending tasks will continue to run, but their values will not be cached. 
    /// Handle this situation with care to avoid excess redundancy at startup or other high-stress periods.</summary>
    public void Clear()
    {
        _itemCache.Clear();
        _collectionCache.Clear();
        _itemToCollectionMap.Clear();
    }

    /// <summary>Returns whether or not this cache contains any populated (not pending, not failed) values.</summary>
    public bool Any() => _itemCache.Any();

    /// <summary>Returns a list of all the populated open keys in the cache.
    /// <para/>Note: This functionality is expensive, so if you use it often,
    /// you should consider caching the return value (which is a copy).</summary>
    public List<TItemKey> Keys => _itemCache.Keys.ToList();

    /// <summary>Returns a list of all the populated items.
    /// <para/>Note: This functionality is expensive, so if you use it often,
    /// you should consider caching the return value (which is a copy).</summary>
    public IEnumerable<TItem> Items => _Items(null);

    /// <summary>
    /// Keys are copied first, so the item cache is not enumerated while lookups run. Keys whose
    /// entry is missing, expired or null yield null, and OfType filters those out. The query is
    /// lazy, so each enumeration repeats the whole scan.
    /// </summary>
    private IEnumerable<TItem> _Items(bool? getStaleIfExpired) =>
        _itemCache.Keys.ToList().Select(n => _itemCache.TryGet(n, out TItem? item, getStaleIfExpired) ? item : null).OfType<TItem>();

    /// <summary>Returns true if a non-null collection is in the cache at the provided key.</summary>
    public bool HasCollection(TCollectionKey key) =>
        _collectionCache.TryGet(key, out List<TItem>? collection) && collection is not null;

    /// <summary>Adds the provided item to the cache under the key determined by the item key function,
    /// unless something is already cached there (in which case, false is returned as this function
    /// does not overwrite existing cache values). This method works the same as calling TryAdd(key, item),
    /// just using a different method to derive the key.</summary>
    public bool TryAdd(TItem item, TimeSpan? expiration = null)
    {
        if (item is null) { throw new ArgumentNullException(nameof(item)); }
        return TryAdd(GetItemKey(item), item, expiration);
    }

    /// <summary>Attempts to add an item to the cache under the provided key.
    /// Returns false if something is already cached there.
    /// </summary>
    public bool TryAdd(TItemKey key, TItem? item, TimeSpan? expiration = null)
    {
        // When the item cache refuses the add, the map and the collections are left untouched.
        bool added = _itemCache.TryAdd(key, item, expiration);
        if (!added) { return false; }

        // A null item has no collection key, so the only work is dropping the old mapping and the
        // item's entry in the old collection.
        if (item is null)
        {
            // No collection key exists for this item, so there's no collection to update.
            // We should, however, remove it from the item-to-collection map in case we added it previously
            // and something is stale in the collection.
            if (_itemToCollectionMap.TryRemove(key, out TCollectionKey? originalCollectionKey))
            {
                // The list from TryGet may be null. _LockedRemoveFromCollection tolerates that.
                if (_collectionCache.TryGet(originalCollectionKey, out List<TItem>? originalCollection))
                {
                    _LockedRemoveFromCollection(originalCollection, key);
                }
            }
            return true;
        }

        // Get the collection key for this item so we can update that list if needed
        // and ensure that we're tracking the item in the item-to-collection map.
        TCollectionKey collectionKey = GetCollectionKeyFromItem(item);

        // If an earlier item-to-collection mapping existed for this item key but now
        // maps to a different collection, remove it from the stale collection (if present)
        // before updating the mapping.
        _EvictFromPreviousCollectionIfMoved(key, collectionKey);

        _itemToCollectionMap[key] = collectionKey;

        // If the collection is not cached, no list is created here. The item joins the collection
        // when the collection is next loaded through ProcessCollection.
        if (_collectionCache.TryGet(collectionKey, out List<TItem>? collection) && collection != null)
        {
            _LockedAddOrReplaceInCollection(collection, key, item);
        }

        return true;
    }

    /// <summary>Returns a copy of the collection at the provided key if one exists.</summary>
    public bool TryGetCollection(TCollectionKey key, out List<TItem>? collection)
    {
        // Try to get a populated collection (may be from cache or from a pending task).
        // The outer collection is exposed to the user as a snapshot so that it can be iterated without fear of concurrent modification.
        bool found = _collectionCache.TryGet(key, out List<TItem>? col);
        if (found && col != null)
        {
            lock (col)
            {
                // Copied under the lock because item updates replace or remove entries in this
                // same list. A found entry whose value is null yields true with a null collection.
                collection = [.. col];
            }
        }
        else
        {
            collection = null;
        }

        return found;
    }

    /// <summary>Attempts to directly get one item from the cache by the provided key.</summary>
    public bool TryGet(TItemKey key, out TItem? res, bool? getStaleIfExpired = null) => _itemCache.TryGet(key, out res, getStaleIfExpired);

    /// <summary>Attempts to get one item from the cache which satisfies the provided predicate.</summary>
    public bool TryGet(Func<TItem, bool> predicate, out TItem? item, bool? getStaleIfExpired = null)
    {
        // A linear scan over every cached item. When several items match, the first in the key
        // snapshot wins.
        item = _Items(getStaleIfExpired).FirstOrDefault(predicate);
        return item is not null;
    }

    /// <summary>Checks the cache for an item under the provided key, and if found, immediately attempts to remove it
    /// from the cache and from any collections it appears in. Returns false if no item was found to attempt removal on.</summary>
    public bool TryRemove(TItemKey key, out TItem? item)
    {
        // The mapping and collection cleanup run whatever the item cache reports, so a key that
        // was still mapped is cleaned up even when this returns false.
        bool removedFromItemCache = _itemCache.TryRemove(key, out item);

        // Remove this item from the appropriate collection if we know what collection it is in.
        if (_itemToCollectionMap.TryRemove(key, out TCollectionKey? itemCollectionKey) &&
            _collectionCache.TryGet(itemCollectionKey, out List<TItem>? collection) &&
            collection != null)
        {
            // Members are matched by derived key, not by reference, so every entry under this key
            // goes even if it is a different instance from the cached item.
            lock (collection) { collection.RemoveAll(n => EqualityComparer<TItemKey>.Default.Equals(key, GetItemKey(n))); }
        }

        return removedFromItemCache;
    }

    /// <summary>Sets the value of a specific item in the cache, overwriting any existing entry if found. A null argument causes
    /// the provided key's item to be removed from the cache, and can be handled by the caller who called this method.</summary>
    public TItem? AddOrUpdate(TItemKey key, TItem? item, TimeSpan? expiration = null)
    {
        if (item is null)
        {
            // Null is written to the item cache, recording that the key resolves to nothing. The
            // item is then taken out of its mapping and its old collection.
            _itemCache.AddOrUpdate(key, item, expiration);
            if (_itemToCollectionMap.TryRemove(key, out TCollectionKey? originalCollectionKey))
            {
                if (_collectionCache.TryGet(originalCollectionKey, out List<TItem>? originalCollection))
                {
                    _LockedRemoveFromCollection(originalCollection, key);
                }
            }
            return default;
        }

        // Get the collection key for this item so we can update that list if needed
        // and ensure that we're tracking the item in the item-to-collection map.
        TCollectionKey collectionKey = GetCollectionKeyFromItem(item);

        // If a record of this item key existed before but now maps to a different collection,
        // remove it from the stale collection (if present) before overwriting.
        _EvictFromPreviousCollectionIfMoved(key, collectionKey);

        // Overwrite the item-level value
        _itemCache.AddOrUpdate(key, item, expiration);

        // Ensure the item-to-collection mapping is up to date, in case this is the first time this item key
        // has been added to the cache.
        _itemToCollectionMap[key] = collectionKey;

        // If the corresponding collection is already cached, update it
        if (_collectionCache.TryGet(collectionKey, out List<TItem>? collection) && collection != null)
        {
            _LockedAddOrReplaceInCollection(collection, key, item);
        }

        // Returns the argument itself, which is the instance just stored.
        return item;
    }

    public TItem AddOrUpdate(TItem item, TimeSpan? expiration = null)
    {
        if (item is null) { throw new ArgumentNullException(nameof(item), "Cannot derive a key from a null item; use AddOrUpdate(key, item) to record that the key resolves to nothing instead."); }
        AddOrUpdate(GetItemKey(item), item, expiration);
        return item;
    }

    public List<TItem> AddOrUpdateCollection(TCollectionKey collectionKey, IEnumerable<TItem> items, TimeSpan? expiration = null)
    {
        if (items is null) { throw new ArgumentNullException(nameof(items)); }
        // In Remove mode nulls pass this check and are dropped later in ProcessCollection.
        if (NullItemBehavior != NullItemBehavior.Remove && items.Any(item => item == null)) { throw new ArgumentException("Collection contains a null item.", nameof(items)); } // checked before the eviction, so a refused collection costs nothing
        // This eviction is what makes the new items win. TryRemoveCollection also drops every item
        // mapped to this collection key from the item cache, so ProcessCollection finds no cached
        // instance and stores the ones passed in. Without it, the old cached items would take
        // precedence and be returned instead.
        _ = TryRemoveCollection(collectionKey); // Evict previous item mappings for this collection before adding back.

        // Process all the items first, then add the collection to the cache.
        List<TItem> finalizedCollection = ProcessCollection(items, expiration);

        _collectionCache.AddOrUpdate(collectionKey, finalizedCollection, expiration);
        // The cached list stays shared with later item updates, so the caller gets a copy taken
        // under the list's lock.
        lock (finalizedCollection) { return [.. finalizedCollection]; }
    }

    /// <summary>Attempts to remove a cached collection at the provided key.</summary>
    public bool TryRemoveCollection(TCollectionKey collectionKey)
    {
        // The items mapped to this key are evicted even when no collection was cached. The return
        // value reflects only the collection removal.
        bool removedCollection = _collectionCache.TryRemove(collectionKey, out List<TItem>? _);
        _EvictItemsOfCollection(collectionKey);
        return removedCollection;
    }

    /// <summary>Calls the getter and overwrites the collection cached at the provided key with its results (async),
    /// evicting the items previously mapped to that collection and adding the new members to the item cache.
    /// Returns a <i>new list</i> containing references to the items in the cache, or null if the getter returned null.
    /// </summary>
    /// <param name="collectionKey">The collection key to get or add to.</param>
    /// <param name="getter">The asynchronous getter to run if the collection is not found or needs to be reloaded.</param>
    /// <param name="expiration">If the provided getter returns an object, this defines how long it will stay in the cache.</param>
    /// <param name="errorExpiration">Failure results (exceptions) that are cached stay stale for this period. If not set, <see cref="DefaultExpiration"/> is used.</param>
    /// <param name="nullExpiration">The duration to leave this item in the cache if results from it are null. If not set, <see cref="DefaultErrorExpiration"/> is used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used.</param>
    /// <param name="getStaleIfExpired">If true, when the cache entry for this key is expired, getter callers will be immediately handed the previous value while the getter is re-called (stale-while-revalidate). The current value is only evicted if the getter returns null.</param>
    /// <param name="cancellationToken">Optional CancellationToken to flow through the getter call. Cancellation does not evict any cache entries or pending cache entry statuses.</param>
    /// <param name="timeout">Defines how long other callers should wait for an existing pending task before timing out and invoking the getter again.</param>
    public async Task<List<TItem>?> AddOrUpdateCollectionAsync(
        TCollectionKey collectionKey,
        Func<CancellationToken, Task<List<TItem>?>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null)
    {
        List<TItem>? cacheMemberCollection = await _collectionCache.AddOrUpdateAsync(collectionKey,
            _AuthoritativeCollectionGetter(collectionKey, getter, expiration),
            expiration,
            errorExpiration,
            nullExpiration,
            getStaleIfExpired,
            cancellationToken,
            timeout);

        // A null getter result gives null, not an empty list.
        if (cacheMemberCollection == null) { return null; }
        lock (cacheMemberCollection) { return [.. cacheMemberCollection]; }
    }

    private Func<CancellationToken, Task<List<TItem>?>> _AuthoritativeCollectionGetter(TCollectionKey collectionKey, Func<CancellationToken, Task<List<TItem>?>> getter, TimeSpan? expiration)
    {
        // The wrapper runs only when the collection cache actually invokes the getter, so eviction
        // and item processing happen once per load, not once per caller. A null result returns
        // null and leaves the existing items cached.
        return async token =>
        {
            List<TItem>? res = await getter(token);
            if (res == null) { return null; }
            // Throwing inside the getter means the collection cache sees a failed getter call
            // rather than a returned value. In Remove mode nulls are allowed through and filtered
            // out by ProcessCollection.
            if (NullItemBehavior != NullItemBehavior.Remove && res.Any(item => item == null)) { throw new ArgumentException("Collection contains a null item.", nameof(res)); } // checked before the eviction
            // Eviction runs only after the null check, so a rejected result leaves the previous
            // members in place. It must also run before ProcessCollection, or old instances of
            // this collection's members would be returned in place of the getter's results. Items
            // cached under another collection key are not evicted and still take precedence.
            _EvictItemsOfCollection(collectionKey);
            return ProcessCollection(res, expiration);
        };
    }

    /// <summary>
    /// Scans every mapped item, so the cost grows with the total item count, not the collection
    /// size. For example, with the map {a→X, b→Y, c→X}, evicting X removes a and c from both the
    /// item cache and the map, and b stays. ConcurrentDictionary permits removal while it is being
    /// enumerated.
    /// </summary>
    private void _EvictItemsOfCollection(TCollectionKey collectionKey)
    {
        // This map is synchronized and does not share an async lock with the cache values,
        // so it's possible (though unlikely) that we just caught it once in the middle of an update operation.
        // This might cause a cache entry to stick around a hair longer than expected, but it will eventually
        // be expired or evicted normally, and the consequences are very low.
        foreach (var kvp in _itemToCollectionMap)
        {
            if (EqualityComparer<TCollectionKey>.Default.Equals(collectionKey, kvp.Value))
            {
                _itemCache.TryRemove(kvp.Key, out TItem? _);
                _itemToCollectionMap.TryRemove(kvp.Key, out _);
            }
        }
    }

    /// <summary>Gets the value from the cache, or adds it and returns it (async), maintaining the one-to-many
    /// relationship between collection keys and item keys by coordinating every call of an item group member
    /// getter with its parent collection. If the item getter's result maps to a different collection key than
    /// the cache had previously, it will be removed from the previous collection.</summary>
    /// <param name="key">The item key to get or add.</param>
    /// <param name="getter">The asynchronous getter to run if the collection is not found or needs to be reloaded.</param>
    /// <param name="expiration">If the provided getter returns an object, this defines how long it will stay in the cache.</param>
    /// <param name="errorExpiration">Failure results (exceptions) that are cached stay stale for this period. If not set, <see cref="DefaultExpiration"/> is used.</param>
    /// <param name="nullExpiration">The duration to leave this item in the cache if results from it are null. If not set, <see cref="DefaultErrorExpiration"/> is used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used.</param>
    /// <param name="getStaleIfExpired">If true, when the cache entry for this key is expired, getter callers will be immediately handed the previous value while the getter is re-called (stale-while-revalidate). The current value is only evicted if the getter returns null.</param>
    /// <param name="cancellationToken">Optional CancellationToken to flow through the getter call. Cancellation does not evict any cache entries or pending cache entry statuses.</param>
    /// <param name="timeout">Defines how long other callers should wait for an existing pending task before timing out and invoking the getter again.</param>
    /// <param name="forceReloadBefore">If newer than when the currently cached value for this specific key was populated, forces a reload of the cache value.</param>
    public Task<TItem?> GetOrAddItemAsync(TItemKey key,
        Func<CancellationToken, Task<TItem?>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null,
        DateTimeOffset? forceReloadBefore = null) => _itemCache.GetOrAddAsync(key,
            _CollectionSyncingGetter(key, getter), expiration, errorExpiration, nullExpiration, getStaleIfExpired, cancellationToken, timeout, forceReloadBefore);

    /// <summary>Adds a value to the cache, overwriting the previous one (if any).</summary>
    /// <param name="key">The cache key to add a value to.</param>
    /// <param name="getter">What to call to get the value to add.</param>
    /// <param name="expiration">If the provided getter returns an object, this defines how long it will stay in the cache.</param>
    /// <param name="errorExpiration">Failure results (exceptions) that are cached stay stale for this period. If not set, <see cref="DefaultExpiration"/> is used.</param>
    /// <param name="nullExpiration">The duration to leave this item in the cache if results from it are null. If not set, <see cref="DefaultErrorExpiration"/> is used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used.</param>
    /// <param name="getStaleIfExpired">If true, when the cache entry for this key is expired, getter callers will be immediately handed the previous value while the getter is re-called (stale-while-revalidate). The current value is only evicted if the getter returns null.</param>
    /// <param name="cancellationToken">Optional CancellationToken to flow through the getter call. Cancellation does not evict any cache entries or pending cache entry statuses.</param>
    /// <param name="timeout">Defines how long other callers should wait for an existing pending task before timing out and invoking the getter again.</param>
    public Task<TItem?> AddOrUpdateItemAsync(TItemKey key,
        Func<CancellationToken, Task<TItem?>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null)
    {
        return _itemCache.AddOrUpdateAsync(key,
            _CollectionSyncingGetter(key, getter), expiration, errorExpiration, nullExpiration, getStaleIfExpired, cancellationToken, timeout);
    }

    private Func<CancellationToken, Task<TItem?>> _CollectionSyncingGetter(TItemKey key, Func<CancellationToken, Task<TItem?>> getter)
    {
        return async token =>
        {
            TItem? item = await getter(token);

            // If the result is null, remove it from its collection so there's no stale reference to it.
            if (item is null)
            {
                // A null result is stored as null by the item cache. Removing the mapping and the
                // list entry keeps the collection from holding a member for a key that now
                // resolves to nothing.
                if (_itemToCollectionMap.TryRemove(key, out TCollectionKey? staleCollectionKey) &&
                    _collectionCache.TryGet(staleCollectionKey, out List<TItem>? collection) &&
                    collection != null)
                {
                    _LockedRemoveFromCollection(collection, key);
                }

                return item;
            }

            // Get the collection key for this item so we can add it to that collection.
            TCollectionKey collectionKey = GetCollectionKeyFromItem(item);

            // If the item already exists in a different collection, remove it from that
            // collection before updating the item-to-collection mapping.
            if (_itemToCollectionMap.TryGetValue(key, out TCollectionKey? previousCollectionKey) &&
                !EqualityComparer<TCollectionKey>.Default.Equals(previousCollectionKey, collectionKey))
            {
                if (_collectionCache.TryGet(previousCollectionKey, out List<TItem>? previousCollection) && previousCollection != null)
                {
                    _LockedRemoveFromCollection(previousCollection, key);
                }
            }

            _itemToCollectionMap[key] = collectionKey;

            // As in TryAdd, an uncached collection is not created here.
            if (_collectionCache.TryGet(collectionKey, out List<TItem>? currentCollection) && currentCollection != null)
            {
                _LockedAddOrReplaceInCollection(currentCollection, key, item);
            }

            return item;
        };
    }

    /// <summary>Gets the value from the cache, or adds it and returns it (async), maintaining the one-to-many
    /// relationship between collection keys and item keys by coordinating a collection's getter with its member items' getters.
    /// This method will add all items to the cache, and will return a <i>new list</i> containing references to the items in the cache as opposed to the ones returned by the getter.
    /// An individual item will be a dead reference if its own getter call caches a new reference.
    /// Members returned from the getter which are not already in the cache will be created from the getter's results and added to the cache,
    /// while cached value will take precedence for items that are already in the cache.
    /// To simply wipe whatever is in the cache and replace it with the results of the getter, use AddOrUpdateCollectionAsync instead.
    /// </summary>
    /// <param name="key">The collection key to get or add to.</param>
    /// <param name="getter">The asynchronous getter to run if the collection is not found or needs to be reloaded.</param>
    /// <param name="expiration">If the provided getter returns an object, this defines how long it will stay in the cache.</param>
    /// <param name="errorExpiration">Failure results (exceptions) that are cached stay stale for this period. If not set, <see cref="DefaultExpiration"/> is used.</param>
    /// <param name="nullExpiration">The duration to leave this item in the cache if results from it are null. If not set, <see cref="DefaultErrorExpiration"/> is used if applicable, otherwise the <see cref="DefaultExpiration"/> will be used.</param>
    /// <param name="getStaleIfExpired">If true, when the cache entry for this key is expired, getter callers will be immediately handed the previous value while the getter is re-called (stale-while-revalidate). The current value is only evicted if the getter returns null.</param>
    /// <param name="cancellationToken">Optional CancellationToken to flow through the getter call. Cancellation does not evict any cache entries or pending cache entry statuses.</param>
    /// <param name="timeout">Defines how long other callers should wait for an existing pending task before timing out and invoking the getter again.</param>
    /// <param name="forceReloadBefore">If newer than when the currently cached collection for this key was populated, forces a reload of the collection.</param>
    public async Task<List<TItem>?> GetOrAddCollectionAsync(TCollectionKey key,
        Func<CancellationToken, Task<List<TItem>?>> getter,
        TimeSpan? expiration = null,
        TimeSpan? errorExpiration = null,
        TimeSpan? nullExpiration = null,
        bool? getStaleIfExpired = null,
        CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null,
        DateTimeOffset? forceReloadBefore = null)
    {
        List<TItem>? cacheMemberCollection = await _collectionCache.GetOrAddAsync(key,
            _AuthoritativeCollectionGetter(key, getter, expiration),
            expiration,
            errorExpiration,
            nullExpiration,
            getStaleIfExpired,
            cancellationToken,
            timeout,
            forceReloadBefore);

        if (cacheMemberCollection == null) { return null; }
        lock (cacheMemberCollection) { return [.. cacheMemberCollection]; }
    }

    protected virtual List<TItem> ProcessCollection(IEnumerable<TItem> collection, TimeSpan? expiration = null)
    {
        // The trailing ToList forces the lazy query, so every map write and item-cache add has
        // happened before the list is returned. Without it, nothing below would run until
        // enumeration. In Throw mode a null aborts mid-list after earlier members were already
        // registered. Both callers in this class reject nulls first unless NullItemBehavior is
        // Remove.
        return (NullItemBehavior == NullItemBehavior.Remove ? collection.Where(item => item != null) : collection.Select(item => item ?? throw new ArgumentException("Collection contains a null item.", nameof(collection))))
            .Select(item =>
            { // rebase/recurse/normalize the cache at the item level
                TItemKey innerKey = GetItemKey(item);
                TCollectionKey innerCollectionKey = GetCollectionKeyFromItem(item);
                // The mapping is written for every member, including those whose cached instance
                // is returned.
                _itemToCollectionMap[innerKey] = innerCollectionKey;

                // A cached non-null instance wins, so the collection and the item cache share one
                // reference per key.
                if (_itemCache.TryGet(innerKey, out TItem? existingItem) && existingItem != null)
                {
                    return existingItem;
                }

                // TryAdd never overwrites. If another caller added this key in between, its value
                // stays cached.
                _ = _itemCache.TryAdd(innerKey, item, expiration);
                return item;
            }).ToList();
    }

    /// <summary>If an earlier item-to-collection mapping exists for this item key,
    /// remove it from the stale collection (if present) before updating the mapping.</summary>
    private void _EvictFromPreviousCollectionIfMoved(TItemKey key, TCollectionKey collectionKey)
    {
        if (_itemToCollectionMap.TryGetValue(key, out TCollectionKey? existingCollectionKey)
            && !EqualityComparer<TCollectionKey>.Default.Equals(existingCollectionKey, collectionKey)
            && _collectionCache.TryGet(existingCollectionKey, out List<TItem>? existingCollection)
            && existingCollection != null)
        {
            _LockedRemoveFromCollection(existingCollection, key);
        }
    }

    /// <summary>
    /// Null is accepted because callers pass TryGet results straight through.
    /// </summary>
    private void _LockedRemoveFromCollection(List<TItem>? collection, TItemKey key)
    {
        if (collection != null)
        {
            lock (collection)
            {
                collection.RemoveAll(n => EqualityComparer<TItemKey>.Default.Equals(key, GetItemKey(n)));
            }
        }
    }

    private void _LockedAddOrReplaceInCollection(List<TItem>? collection, TItemKey key, TItem item)
    {
        if (collection != null)
        {
            lock (collection)
            {
                // Only the first member under the key is replaced. Replacing at the same index
                // keeps the list order, and a key not yet present is appended.
                TItem? existing = collection.FirstOrDefault(n => EqualityComparer<TItemKey>.Default.Equals(key, GetItemKey(n)));
                if (existing is not null)
                {
                    int index = collection.IndexOf(existing);
                    collection[index] = item;
                }
                else
                {
                    collection.Add(item);
                }
            }
        }
    }
}
