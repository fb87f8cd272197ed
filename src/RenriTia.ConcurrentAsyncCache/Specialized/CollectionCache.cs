using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenriTia.ConcurrentAsyncCache.Specialized;

/// <summary>
/// <para>
/// The thinking behind this type is that most of the time items are queried using
/// a single, unique key of a particular type.  Items are also often listed in
/// their entirety as an un-ordered collection, but seldom are they otherwise selected
/// or filtered from the totality.  Thus that type of use case is addressed here.
/// </para>
///
/// <para>
/// Items and collections are cached separately. Internally, <typeparamref name="TItem"/>s
/// are cached using the <typeparamref name="TItemKey"/> as unique keys.  When collections
/// are cached the items are added there, allowing two features:  (1) promotion of the single
/// items to the overall collection if it's added to the item cache, and (2) removal of
/// expired items so the next call to retrieve the collection will replenish it.
/// </para>
///
/// <para>
/// This type expects that the keys used to cache items is unique in the collection.  When
/// items are added to the cache, no effort is made to ensure the key provided to the item
/// cache corresponds to the output of <see cref="_getItemKey"/> for the item.  It's the
/// responsibility of the calling code to ensure it's the correct key.  However, when items
/// are added to a collection cache, where <see cref="_getItemKey"/> is used, then duplicates
/// will usually be rejected, keeping the earliest version in the collection.
/// </para>
/// </summary>
/// <typeparam name="TItemKey">
/// Data type used as key for the individual items.
/// </typeparam>
/// <typeparam name="TItem">
/// Type of the objects being cached.  Must be a reference type.
/// </typeparam>
public class CollectionCache<TItemKey, TItem>
    where TItem : class
{
    /// <summary>
    /// A friendly name for the object.  Has no effect on functionality, but may
    /// be helpful for diagnostic purposes, etc.
    /// </summary>
    public string Name
    {
        get; set;
    }

    /// <summary>
    /// Defines the behavior to take if asked to cache a null value, or if given a
    /// collection containing null values.
    /// </summary>
    public NullItemBehavior NullItemBehavior
    {
        // Only NullItemBehavior.Remove is tested in this class. With any other value, a null
        // inside a collection throws ArgumentException.
        get; set;
    }

    /// <summary>
    /// Used to get the keys for individual items being cached.
    /// </summary>
    private Func<TItem, TItemKey> _getItemKey;

    /// <summary>
    /// Holds the cached individual items.
    /// </summary>
    private readonly Cache<TItemKey> _itemCache;

    /// <summary>
    /// Holds the cached collection object.  This is an unordered list of the <typeparamref name="TItem"/>
    /// objects; the items are also inserted into the <see cref="_itemCache"/> when the collection is
    /// added.  Only a single instance is cached, so the key for that value in the
    /// collection cache is arbitrary.
    /// </summary>
    private readonly Cache<int> _collectionCache;

    /// <summary>
    /// Creates the cache.
    /// </summary>
    /// <param name="getItemKey">Used to get the keys for individual items being cached.</param>
    public CollectionCache(Func<TItem, TItemKey> getItemKey)
    {
        // Not null-checked. It runs on every collection entry and in the key-deriving overloads.
        // It must return the same key callers pass to the keyed overloads, or the item cache and
        // collection entries drift apart.
        this._getItemKey = getItemKey;

        this._itemCache = new Cache<TItemKey>();

        // Only one collection is held, always under key 0. Every collection operation in this
        // class uses that same key.
        this._collectionCache = new Cache<int>();
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultNullExpiration"/>
    public TimeSpan? DefaultNullExpiration
    {
        get
        {
            // Getters report only the item cache. That is accurate because every setter here
            // writes both inner caches.
            return this._itemCache.DefaultNullExpiration;
        }

        set
        {
            this._itemCache.DefaultNullExpiration = value;

            this._collectionCache.DefaultNullExpiration = value;
        }
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultExpiration"/>
    public TimeSpan? DefaultExpiration
    {
        get
        {
            return this._itemCache.DefaultExpiration;
        }

        set
        {
            this._itemCache.DefaultExpiration = value;

            this._collectionCache.DefaultExpiration = value;
        }
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultErrorExpiration"/>
    public TimeSpan? DefaultErrorExpiration
    {
        get
        {
            return this._itemCache.DefaultErrorExpiration;
        }

        set
        {
            this._itemCache.DefaultErrorExpiration = value;

            this._collectionCache.DefaultErrorExpiration = value;
        }
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultTimeout"/>
    public TimeSpan? DefaultTimeout
    {
        get
        {
            return this._itemCache.DefaultTimeout;
        }

        set
        {
            this._itemCache.DefaultTimeout = value;

            this._collectionCache.DefaultTimeout = value;
        }
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultGetStaleIfExpired"/>
    public bool DefaultGetStaleIfExpired
    {
        get
        {
            return this._itemCache.DefaultGetStaleIfExpired;
        }

        set
        {
            this._itemCache.DefaultGetStaleIfExpired = value;

            this._collectionCache.DefaultGetStaleIfExpired = value;
        }
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultGetStaleOnFailedReload"/>
    public bool DefaultGetStaleOnFailedReload
    {
        get
        {
            return this._itemCache.DefaultGetStaleOnFailedReload;
        }

        set
        {
            this._itemCache.DefaultGetStaleOnFailedReload = value;

            this._collectionCache.DefaultGetStaleOnFailedReload = value;
        }
    }

    /// <inheritdoc cref="Cache{TKey}.DefaultForceReloadBefore"/>
    public DateTimeOffset? DefaultForceReloadBefore
    {
        get
        {
            return this._itemCache.DefaultForceReloadBefore;
        }

        set
        {
            this._itemCache.DefaultForceReloadBefore = value;

            this._collectionCache.DefaultForceReloadBefore = value;
        }
    }

    /// <summary>
    /// Removes all cached values from both the individual item cache and the collection cache.
    /// </summary>
    public void Clear()
    {
        // Not atomic: between these two calls, a concurrent reader can see an empty item cache
        // while the collection is still present.
        this._itemCache.Clear();

        this._collectionCache.Clear();
    }

    /// <inheritdoc cref="ConcurrentAsyncCache.Cache{TKey}.Any"/>
    public bool Any()
    {
        // Only the item cache is consulted, so a cached collection alone does not make this true.
        return this._itemCache.Any();
    }

    /// <summary>
    /// Determines if the collection cache has any value at all (may still be expired), which does not
    /// trigger regeneration (unlike <see cref="GetOrAddCollectionAsync"/>).
    /// </summary>
    /// <returns></returns>
    public bool HasCollection()
    {
        // A collection cached as null counts as having no collection.
        return this._collectionCache.TryGet(0, out List<TItem> data)
               && data is not null;
    }

    /// <summary>
    /// Provides all keys in the item cache.  Although MUCH less efficient, items in the collection
    /// cache could also be used for this purpose.
    /// </summary>
    public List<TItemKey> Keys =>
        this._itemCache.Keys.ToList();

    /// <summary>
    /// Provides all items as an enumeratable collection.  In contrast to <see cref="TryGetCollection"/>,
    /// this method returns the items in the item cache, rather than the collection cache.  The
    /// item cache may contain one or more items that <i>do not</i> exist in the collection cache.
    /// If the enumeration is performed when the collection cache is present, it has the benefit
    /// of reducing duplicate work to produce the items individually after the collection was added.
    /// </summary>
    public IEnumerable<TItem> Items =>
        this._items(null);

    /// <summary>
    /// Produces the items in the item cache.  The parameter <paramref name="getStaleIfExpired"/> is
    /// passed to <see cref="Cache{TKey}.TryGet{TValue}(TKey,out TValue,bool?,bool?)"/> for retrieval
    /// of the items from the <see cref="_itemCache"/>.
    /// </summary>
    /// <param name="getStaleIfExpired">Passed to <see cref="Cache{TKey}.TryGet{TValue}(TKey,out TValue,bool?,bool?)"/>
    /// to retrieve the items from the item cache.</param>
    /// <returns></returns>
    private IEnumerable<TItem> _items(bool? getStaleIfExpired)
    {
        // Materialize keys first to avoid enumeration issues
        List<TItemKey> keys = this._itemCache.Keys.ToList();
        // Lazy: keys are snapshotted, but each TryGet runs at enumeration time. Enumerating twice
        // queries the cache twice, and keys removed meanwhile just drop out.
        return keys.Select(key =>
                (
                    this._itemCache.TryGet(key, out TItem item, getStaleIfExpired, true))
                        ? item
                        : null)
                   .OfType<TItem>(); // filter out nulls, could have gotten removed
    }

    /// <summary>
    /// Attempts to add the provided item to the individual item cache, provided that it can be done
    /// without triggering the call to update that item if it's already cached.  If it is, then
    /// the original cache operation is returned, i.e., the item is not replaced.  However, when an
    /// item is added the collection item is also updated if it's found in the collection.
    /// </summary>
    /// <param name="key">Key (unique) used to lookup the item in the item cache.</param>
    /// <param name="item">Object to be added.</param>
    /// <param name="expiration">The expiration time for the value.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultExpiration"/> is used.</param>
    /// <returns></returns>
    public bool TryAdd(TItemKey key, TItem item, TimeSpan? expiration = null)
    {
        // The collection is touched only when the add succeeded. An existing entry therefore
        // leaves both caches unchanged.
        bool added = this._itemCache.TryAdd(key, item, expiration);

        // add to the collection cache if there is one 
        if (added && this._collectionCache.TryGet(0, out List<TItem> collection)
                  && collection is not null)
            if (item is null)
            {
                // if null and the cache wasn't cleared then just remove from the collection
                this._LockedRemoveFromCollection(collection, key);
            }
            else
            {
                // add or replace to the collection list if found in there
                this._LockedAddOrReplaceInCollection(collection, key, item);
            }

        return added;
    }

    /// <summary>
    /// <para>
    /// Attempts to add the item to the caches.  The <typeparamref name="TItemKey"/> is derived
    /// with the configured <see cref="_getItemKey"/> method.  Otherwise, this method behaves identically
    /// to the overload with a key parameter.
    /// </para>
    ///
    /// <para>
    /// If the given item has a key that matches another cached value, then the item will not
    /// be added.
    /// </para>
    ///
    /// <para>
    /// If the item is null then <see cref="ArgumentNullException"/> is thrown, because null
    /// cannot provide a key to identify the item cached.
    /// </para>
    /// </summary>
    /// <param name="item">Object to be added.</param>
    /// <param name="expiration">The expiration time for the value.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultExpiration"/> is used.</param>
    /// <returns></returns>
    public bool TryAdd(TItem item, TimeSpan? expiration = null)
    {
        // Checked before the key is derived, since _getItemKey would otherwise receive null.
        if (item is null)
            throw new ArgumentNullException(nameof(item));

        return this.TryAdd(this._getItemKey(item), item, expiration);
    }

    /// <summary>
    /// Attempt to retrieve an individual item from the item cache that matches the predicate.
    /// </summary>
    /// <param name="predicate">Used to select the item.</param>
    /// <param name="item">Receives the associated object, if one is returned.</param>
    /// <param name="getStaleIfExpired">(Optional) Set to <see langword="true"/> to allow the stale value
    /// to be returned from the cache (without initiating regeneration). 
    /// Passing <see langword="null"/> causes the cache's current <see cref="Cache{TKey}.DefaultGetStaleIfExpired"/>
    /// value to be used.</param>
    /// <returns><see langword="true "/>if an object is located.</returns>
    public bool TryGet(
                Func<TItem, bool> predicate,
                out TItem item,
                bool? getStaleIfExpired = null)
    {
        // Calls TryGet for every key in the item cache, then returns the first match in the order
        // Keys yields. No match gives null and false.
        item = this._items(getStaleIfExpired)?.FirstOrDefault(predicate);

        // returns whether or not a matching item was found
        return item is not null;
    }

    /// <summary>
    /// Retrieves the item from the item cache if present in the cache.
    /// </summary>
    /// <param name="key">Unique item (<see cref="TItemKey"/>) associated with the <see cref="TItem"/></param>
    /// <param name="item">Receives the associated object, if one is returned.</param>
    /// <param name="getStaleIfExpired">(Optional) Set to <see langword="true"/> to allow the stale value
    /// to be returned from the cache (without initiating regeneration). 
    /// Passing <see langword="null"/> causes the cache's current <see cref="Cache{TKey}.DefaultGetStaleIfExpired"/>
    /// value to be used.</param>
    /// <returns><see langword="true"/> if an object is returned from the item cache.  If no value exists
    /// in the item cache, <see langword="false"/> is always returned.</returns>
    public bool TryGet(TItemKey key, out TItem item, bool? getStaleIfExpired = null)
    {
        // TryGet with a null result is a valid state
        if (this._itemCache.TryGet(key, out item, getStaleIfExpired))
            return true;

        // if null then no value was received, it could be expired
        return item is not null;
    }

    /// <summary>
    /// Receives the entire collection of items from the collection cache.  The items are not promoted
    /// individually (might not even exist in the item cache).
    /// </summary>
    /// <param name="collection">Receives the collection.</param>
    /// <returns><see langword="true "/>if an collection is returned.</returns>
    public bool TryGetCollection(out List<TItem> collection)
    {
        // found can be true while items is null, when null itself was cached. The method then
        // returns true with a null collection, so callers check both.
        bool found = this._collectionCache.TryGet(0, out List<TItem> items);

        if (found && items is not null)
            // a reference to the value is available, which means that this method could return
            // a modified value to a caller.  But it's still going to return a copy, to ensure
            // the cached collection is constant.
            lock (items)
            {
                // The copy is taken under the same lock the mutation helpers use, so it never sees
                // a half-applied add, replace or remove.
                collection = items.ToList();
            }
        else
        {
            // value is cached, but explicitly null (or just not found)
            collection = null;
        }

        return found;
    }

    /// <summary>
    /// Attempts to remove an item from the individual item cache and or the collection
    /// cache.
    /// </summary>
    /// <param name="key"><see cref="TItemKey"/> used in the cache lookup.</param>
    /// <param name="item">Receives the object (and maybe <see langword="null"/>) that was removed
    /// from the item cache.</param>
    /// <returns><see langword="true"/> if a value existed to remove in the item cache.  Collection
    /// cached values may be omitted from the item cache.</returns>
    public bool TryRemove(TItemKey key, out TItem item)
    {
        // returns whether or not the item was in the item cache
        bool removed = this._itemCache.TryRemove(key, out item);

        // update the collection cache as well, if there is one
        if (this._collectionCache.TryGet(0, out List<TItem> collection))
            this._LockedRemoveFromCollection(collection, key);

        // The collection entry is removed by key even when the item cache had none. The return
        // value reflects only the item cache.
        return removed;
    }

    /// <summary>
    /// <para>
    /// Adds or updates both the individual item cache and the collection cache if it's
    /// present.  The key for the individual item is derived from <see cref="_getItemKey"/>.
    /// </para>
    /// <para>
    /// This method throws an exception if the item parameter is passed as null, because the
    /// corresponding key cannot be derived from the object itself.  To remove with a given key,
    /// when the item is null, use <see cref="AddOrUpdate(TItemKey,TItem,Nullable{TimeSpan})"/>
    /// with <see cref="NullItemBehavior.Remove"/>.
    /// </para>
    /// </summary>
    /// <param name="item">Item to be cached with key from <see cref="_getItemKey"/>. The item cannot
    /// be <see langword="null"/>.</param>
    /// <param name="expiration">(Optional) The expiration time for the value.  If not provided the configured
    /// value for <see cref="Cache{TKey}.DefaultExpiration"/> is used.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="item"/> is passed as null.</exception>
    public TItem AddOrUpdate(TItem item, TimeSpan? expiration = null)
    {
        // Rejected before key derivation; the message points to the keyed overload for removal by
        // key.
        if (item is null)
            throw new ArgumentNullException(nameof(item),
                                            "Cannot derive a key from a null item; use AddOrUpdate(key, item) with NullItemBehavior.Remove to remove by key instead.");

        // The keyed overload's result is discarded, and the given item is returned unchanged.
        this.AddOrUpdate(this._getItemKey(item), item, expiration);

        // this method approximates what the cache returns, the item itself
        return item;
    }

    /// <summary>
    /// Adds or updates both the individual item cache and the collection cache if it's
    /// present.
    /// </summary>
    /// <param name="key">Unique <see cref="TItemKey"/> cached with the item.</param>
    /// <param name="item">Item to be cached.</param>
    /// <param name="expiration">(Optional) The expiration time for the value.  If not provided the configured
    /// value for <see cref="Cache{TKey}.DefaultExpiration"/> is used.</param>
    /// <returns></returns>
    public TItem AddOrUpdate(TItemKey key, TItem item, TimeSpan? expiration = null)
    {
        // The item cache is written first, including a null value. The collection is synced
        // afterwards, and the two steps are not atomic.
        this._itemCache.AddOrUpdate(key, item, expiration);

        // add to the collection cache as well, if there is one
        if (this._collectionCache.TryGet(0, out List<TItem> collection))
        {
            // A null item is never put into the list; the entry is removed by key instead.
            if (item is null)
                // only use the key here, since the given item might not exist in the collection
                // and having a null value in the collection won't work to find and remove 
                this._LockedRemoveFromCollection(collection, key);
            else
                this._LockedAddOrReplaceInCollection(collection, key, item);
        }

        return item;
    }

    /// <summary>
    /// <para>
    /// This method mirrors what <see cref="Cache{TKey}.GetOrAddAsync{TValue}"/> does, using the
    /// provided <see cref="_getItemKey"/> and any collection getters to ensure both caches respond
    /// appropriately.
    /// </para>
    /// 
    /// <para>
    /// If an item is regenerated, this method will ensure that the item is also added to
    /// (or removed from) any collection in the collection cache.
    /// </para>
    /// </summary>
    /// <param name="key">Unique key for the item per the item cache.</param>
    /// <param name="getter"><see cref="Func{T, TResult}"/> (or the wrapped async itemGetterTask)
    /// to be called if the <see cref="TItem"/> needs to be regenerated or <see cref="Cache{TKey}.Invalidate"/>.</param>
    /// <param name="expiration">(Optional) The expiration time for the value.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultExpiration"/> is used.</param>
    /// <param name="errorExpiration">(Optional) The expiration time for the error.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultErrorExpiration"/> is used.</param>
    /// <param name="nullExpiration">(Optional) The expiration time for <see langword="null"/> values.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultNullExpiration"/> is used.  This value is distinct from that used for error expiration.</param>
    /// <param name="getStaleIfExpired">(Optional) Set to <see langword="true"/> to allow the stale value
    /// to be returned from the cache (without initiating regeneration). 
    /// Passing <see langword="null"/> causes the cache's current <see cref="Cache{TKey}.DefaultGetStaleIfExpired"/>
    /// value to be used.</param>
    /// <param name="cancellationToken">(Optional) An external <see cref="CancellationToken"/> controlling the regeneration task.</param>
    /// <param name="timeout">(Optional) The maximum duration to wait for the generation to complete.</param>
    /// <param name="forceReloadBefore">(Optional) Forces cache item regeneration of cached values added before this time.</param>
    /// <returns></returns>
    public Task<TItem> GetOrAddItemAsync(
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
        // Wrap the item getter to sync collection on success
        Task<TItem> Wrapped_Getter(CancellationToken token) =>
            this._CollectionSyncingGetter(key, getter)(token);

        // Reuse the item cache's GetOrAddAsync directly!
        return this._itemCache.GetOrAddAsync(
            key, Wrapped_Getter, expiration, errorExpiration, nullExpiration,
            getStaleIfExpired, cancellationToken, timeout, forceReloadBefore
        );
    }

    /// <summary>
    /// If an item already exists this method mirrors what <see cref="Cache{TKey}.AddOrUpdateAsync{TValue}"/> does,
    /// otherwise the item is generated with the given <paramref name="getter"/>.  Both the individual item cache
    /// and the collection cache are updated as necessary.
    /// </summary>
    /// <param name="key">Unique key for the item per the item cache.</param>
    /// <param name="getter"><see cref="Func{T, TResult}"/> (or the wrapped async itemGetterTask)
    /// to be called to add or update the <see cref="TItem"/>.</param>
    /// <param name="expiration">(Optional) The expiration time for the value.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultExpiration"/> is used.</param>
    /// <param name="errorExpiration">(Optional) The expiration time for the error.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultErrorExpiration"/> is used.</param>
    /// <param name="nullExpiration">(Optional) The expiration time for <see langword="null"/> values.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultNullExpiration"/> is used.  This value is distinct from that used for error expiration.</param>
    /// <param name="getStaleIfExpired">(Optional) Set to <see langword="true"/> to allow the stale value
    /// to be returned from the cache (without initiating regeneration).  Passing <see langword="null"/> causes
    /// the cache's current <see cref="Cache{TKey}.DefaultGetStaleIfExpired"/> to be used.</param>
    /// <param name="cancellationToken">(Optional) An external <see cref="CancellationToken"/> controlling the regeneration task.</param>
    /// <param name="timeout">(Optional) The maximum duration to wait for the generation to complete.</param>
    /// <returns></returns>
    public Task<TItem> AddOrUpdateItemAsync(
                TItemKey key,
                Func<CancellationToken, Task<TItem>> getter,
                TimeSpan? expiration = null,
                TimeSpan? errorExpiration = null,
                TimeSpan? nullExpiration = null,
                bool? getStaleIfExpired = null,
                CancellationToken? cancellationToken = default,
                TimeSpan? timeout = default)
    {
        // Wrap the item getter to sync collection on success
        Task<TItem> Wrapped_Getter(CancellationToken token) =>
            this._CollectionSyncingGetter(key, getter)(token);

        // Reuse the item cache's AddOrUpdateAsync directly!
        return this._itemCache.AddOrUpdateAsync(
            key, Wrapped_Getter, expiration, errorExpiration, nullExpiration,
            getStaleIfExpired, cancellationToken, timeout
        );
    }

    /// <summary>
    /// Runs inside the item cache's generation, so the collection is synced only when a factory
    /// actually runs and completes. Values served from the cache never touch the collection.
    /// </summary>
    private Func<CancellationToken, Task<TItem>> _CollectionSyncingGetter(
                TItemKey key,
                Func<CancellationToken, Task<TItem>> getter)
    {
        // If the getter throws, the await rethrows before any collection change, so the list stays
        // as it was.
        return async token =>
        {
            // delegate to the caller (which may throw)
            TItem item = await getter(token);

            // and then the item may need to be manipulated in the collection
            if (this._collectionCache.TryGet(0, out List<TItem> collection))
            {
                // Keeps the invariant that the cached list holds no null entries.
                if (item is null)
                    // probably (but not necessarily) need to remove from the collection
                    this._LockedRemoveFromCollection(collection, key);
                else
                    // probably always has a value, but verify it exists and replace
                    // otherwise add it
                    this._LockedAddOrReplaceInCollection(collection, key, item);
            }

            return item;
        };
    }

    /// <summary>
    /// This method mirrors what <see cref="Cache{TKey}.GetOrAddAsync{TValue}"/> does, using the
    /// getter to produce all of the items in the collection, wrapped
    /// in a <see cref="List{TItem}"/>.
    /// </summary>
    /// <param name="getter"><see cref="Func{T, TResult}"/> (or the wrapped async itemGetterTask)
    /// to be called if the value can't be found in the cache,
    /// or if it's either expired or errored, or a call is made to <see cref="Cache{TKey}.Invalidate"/>.</param>
    /// <param name="expiration">(Optional) The expiration time for the cached collection.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultExpiration"/> is used. Items contained within the collection are cached
    /// individually with their own expiration times, either kept from an existing entry
    /// in the individual item cache, or added with this expiration time.</param>
    /// <param name="errorExpiration">(Optional) The expiration time for the error.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultErrorExpiration"/> is used.</param>
    /// <param name="nullExpiration">(Optional) The expiration time for <see langword="null"/> values.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultNullExpiration"/> is used.  This value is distinct from that used for error expiration.</param>
    /// <param name="getStaleIfExpired">(Optional) Set to <see langword="true"/> to allow the stale value
    /// to be returned from the cache (without initiating regeneration). 
    /// Passing <see langword="null"/> causes the cache's current <see cref="Cache{TKey}.DefaultGetStaleIfExpired"/>
    /// value to be used.</param>
    /// <param name="cancellationToken">(Optional) An external <see cref="CancellationToken"/> controlling the regeneration task.</param>
    /// <param name="timeout">(Optional) The maximum duration to wait for the generation to complete.</param>
    /// <param name="forceReloadBefore">(Optional) Forces cache item regeneration of cached values added before this time.</param>
    /// <returns></returns>
    public async Task<List<TItem>> GetOrAddCollectionAsync(
                Func<CancellationToken, Task<List<TItem>>> getter,
                TimeSpan? expiration = null,
                TimeSpan? errorExpiration = null,
                TimeSpan? nullExpiration = null,
                bool? getStaleIfExpired = null,
                CancellationToken? cancellationToken = default,
                TimeSpan? timeout = default,
                DateTimeOffset? forceReloadBefore = default)
    {
        // Reuse the collection cache's GetOrAddAsync directly!
        List<TItem> cachedCollection =
            await this._collectionCache.GetOrAddAsync(
                    key: 0,
                    factoryAsync: this._AuthoritativeCollectionGetter(getter, expiration),
                    expiration: expiration,
                    errorExpiration: errorExpiration,
                    nullExpiration: nullExpiration,
                    getStaleIfExpired: getStaleIfExpired,
                    cancellationToken: cancellationToken,
                    timeout: timeout,
                    forceReloadBefore: forceReloadBefore);

        // A collection cached as null is passed back as null without copying.
        if (cachedCollection is null)
            return null;

        // a copy of the list is returned, so the internally cached collection can't be
        // manipulated by the caller.
        lock (cachedCollection)
        {
            // Returning a copy taken under the list's lock means callers cannot edit the cached
            // list. The copy is also consistent with concurrent edits.
            return cachedCollection.ToList();
        }
    }

    /// <summary>
    /// Counterpart of GetOrAddCollectionAsync using the collection cache's AddOrUpdateAsync, with
    /// no forceReloadBefore. The getter is wrapped the same way, so a non-null result replaces the
    /// item cache.
    /// </summary>
    public async Task<List<TItem>> AddOrUpdateCollectionAsync(
                Func<CancellationToken, Task<List<TItem>>> getter,
                TimeSpan? expiration = null,
                TimeSpan? errorExpiration = null,
                TimeSpan? nullExpiration = null,
                bool? getStaleIfExpired = null,
                CancellationToken? cancellationToken = default,
                TimeSpan? timeout = default)
    {
        // Reuse the collection cache's AddOrUpdateAsync directly!
        List<TItem> cachedCollection =
            await this._collectionCache.AddOrUpdateAsync(
                    key: 0,
                    factoryAsync: this._AuthoritativeCollectionGetter(getter, expiration),
                    expiration: expiration,
                    errorExpiration: errorExpiration,
                    nullExpiration: nullExpiration,
                    getStaleIfExpired: getStaleIfExpired,
                    cancellationToken: cancellationToken,
                    timeout: timeout);

        if (cachedCollection is null)
            return null;

        // a copy of the list is returned, so the internally cached collection can't be
        // manipulated by the caller.
        lock (cachedCollection)
        {
            return cachedCollection.ToList();
        }
    }

    /// <summary>
    /// Replaces the values in the items cache and the single item in the collection cache,
    /// discarding the previous values.
    /// </summary>
    /// <param name="items">Collection of <typeparamref name="TItem"/> to be cached. If
    /// <paramref name="items"/> contains any <see langword="null"/> values and <see cref="NullItemBehavior.Remove"/>
    /// is not used, then <see cref="ArgumentException"/> is thrown.</param>
    /// <param name="expiration">(Optional) The expiration time for the cached items.  If not provided the configured value
    /// for <see cref="Cache{TKey}.DefaultExpiration"/> is used for each item.</param>
    /// <returns><see cref="List{T}"/> of the values that were cached.  If <see cref="NullItemBehavior.Remove"/>
    /// is being used, then these may not correspond 1-for-1 with the input parameter <paramref name="items"/>.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public List<TItem> AddOrUpdateCollection(
                IEnumerable<TItem> items,
                TimeSpan? expiration = null)
    {
        // A null sequence is refused outright, before anything is cleared.
        if (items is null)
            throw new ArgumentNullException(nameof(items));

        // a collection that is refused must not cost the cached items, so it is checked before they are discarded
        if (this.NullItemBehavior != NullItemBehavior.Remove && items.Any(item => item is null))
            throw new ArgumentException("Collection contains a null item.", nameof(items));

        // the given collection is authoritative, so previously cached items are discarded
        this._itemCache.Clear();

        // Runs after Clear, so the TryGet inside it mostly finds items added earlier in this same
        // pass. Duplicate keys resolve to the first item: items A and B both keyed 1 are stored as
        // [A, A].
        List<TItem> cachedCollection = this.ProcessCollection(items, expiration);

        // the processed items were added to the item cache, and the cachedCollection is
        // stored as the item cached in the collection cache.
        this._collectionCache.AddOrUpdate(0, cachedCollection, expiration);

        // The collection cache keeps cachedCollection itself, so only a copy leaves this method.
        lock (cachedCollection)
        {
            return cachedCollection.ToList();
        }
    }

    /// <summary>
    /// Takes the user provided items, and returns a new, responsive clone for internal
    /// storage. Existing items in the item cache are not overwritten; all items are promoted
    /// to cached items in the item cache if they don't already exist.
    /// </summary>
    /// <param name="collection"></param>
    /// <param name="expiration"></param>
    /// <returns></returns>
    protected virtual List<TItem> ProcessCollection(
                IEnumerable<TItem> collection,
                TimeSpan? expiration = null)
    {
        // Evaluated once by ToList, so the item-cache adds happen in input order. Under Remove the
        // Where drops nulls; otherwise the next step throws, so the result never contains null. An
        // overriding subclass receives the raw input, nulls included.
        return collection
               .Where(item =>
                          this.NullItemBehavior != NullItemBehavior.Remove
                          || item is not null)
               .Select(item =>
                       {
                           // Keeps the null rule for direct calls from subclasses. The public
                           // callers already check for nulls before clearing the item cache.
                           if (this.NullItemBehavior != NullItemBehavior.Remove
                               && item is null)
                               throw new ArgumentException(
                                   "Collection contains a null item.", nameof(collection));

                           // Identity pass-through once the null rule holds.
                           return item;
                       })
               .Select(item =>
                       {
                           // item is non-null here, but we still use the same key for both item cache
                           // and the collection cache -- this derived key could actually be in the
                           // collection more than once for different items if _getItemKey isn't unique
                           // Users who can't get that to work have other options for how to use
                           // this cache, but that's a pitfall of this type for sure.
                           TItemKey itemKey = _getItemKey(item);

                           // no point in replacing if it's already there.  Existing values are
                           // kept in the collection instead of the given item.
                           if (this._itemCache.TryGet(itemKey, out TItem cachedItem)
                               && cachedItem is not null)
                               return cachedItem;

                           // The given expiration applies only to newly added items. Items already
                           // cached keep their own expiration and instance.
                           this._itemCache.TryAdd(itemKey, item, expiration);

                           return item;
                       })
               .ToList();

        // NOTE:  instead of calling TryAdd to see if they exist in the item cache, this
        // could call AddOrUpdate to always update the item, but to make AddOrUpdateCollection work
        // that way then the item cache would also need to be cleared before then, and that
        // could get expensive for no good reason.  Seems safer to leave them be.
    }


    /// <summary>
    /// Decorates a user <paramref name="getter"/> to return a <see cref="List{TItem}"/>
    /// representing the authoritative list of all <see cref="TItem"/> instances that could
    /// be instantiated by <paramref name="getter"/>.  Any <see langword="null"/> result or
    /// exception from the original <paramref name="getter"/> is used directly.   Otherwise,
    /// the item cache is cleared, the items are added to the item cache, and an internal
    /// clone of the collection is provided to the collection cache.
    /// </summary>
    /// <param name="getter"></param>
    /// <param name="expiration"></param>
    /// <returns></returns>
    private Func<CancellationToken, Task<List<TItem>>> _AuthoritativeCollectionGetter(
                Func<CancellationToken, Task<List<TItem>>> getter,
                TimeSpan? expiration)
    {
        // Runs as the collection cache's factory. A getter exception propagates before anything is
        // cleared. A null result is cached as null, and the item cache is left untouched.
        async Task<List<TItem>> Wrapped_InternalGetter(CancellationToken token)
        {
            List<TItem> collection = await getter(token);

            if (collection is null)
                // return as-is
                return null;

            // a collection that is refused must not cost the cached items, so it is checked before they are discarded
            if (this.NullItemBehavior != NullItemBehavior.Remove && collection.Any(item => item is null))
                throw new ArgumentException("Collection contains a null item.", nameof(collection));

            // the new collection is authoritative, so previously cached items are discarded
            this._itemCache.Clear();

            // ToList in ProcessCollection makes a new list. Later changes to the getter's own list
            // therefore do not reach the cache.
            return this.ProcessCollection(collection, expiration);
        }

        return Wrapped_InternalGetter;
    }


    /// <summary>
    /// Removes any items from the collection that are matched to the key
    /// using the (configured) _getItemKey.
    /// </summary>
    /// <param name="collection"></param>
    /// <param name="key"></param>
    private void _LockedRemoveFromCollection(List<TItem> collection, TItemKey key)
    {
        // The cached list is shared, so every reader and writer locks on that list instance. A
        // collection cached as null makes this a no-op.
        if (collection is not null)
            lock (collection)
            {
                // Removes every entry with the key, not just the first. _getItemKey runs for each
                // entry while the lock is held.
                collection.RemoveAll(n => EqualityComparer<TItemKey>.Default.Equals(key, _getItemKey(n)));
            }
    }

    /// <summary>
    /// Cached collection items may overlap with the cached item cache.  When refreshing an item,
    /// the collection would reference the old instance unless the entry is replaced by the new,
    /// since each one is uniquely referenced in the item cache.
    /// </summary>
    /// <param name="collection">Collection containing item to be replaced if it exists</param>
    /// <param name="key">Item key used to match the item via <see cref="_getItemKey"/></param>
    /// <param name="item">The <see cref="TItem"/> being cached.</param>
    /// <returns></returns>
    private void _LockedAddOrReplaceInCollection(List<TItem> collection,
                                                 TItemKey key,
                                                 TItem item)
    {
        if (collection is not null)
            lock (collection)
            {

                // Matches by derived key, not by reference. Only the first entry with this key is
                // found, so later duplicates remain.
                TItem cachedItem =
                    collection
                        .FirstOrDefault(n =>
                                            EqualityComparer<TItemKey>.Default
                                                                      .Equals(key, _getItemKey(n)));

                // A null result here means no match. That relies on the list never holding null
                // entries.
                if (cachedItem is not null)
                {
                    int index = collection.IndexOf(cachedItem);
                    collection[index] = item;
                }
                else
                {
                    // No entry had this key, so the collection grows by one.
                    collection.Add(item);
                }
            }
    }
}
