using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenriTia.ConcurrentAsyncCache.Strategies;

namespace RenriTia.ConcurrentAsyncCache
{
    public class Cache<TKey>
    {
        public Cache(

            )
        {
            // These apply whenever a call passes null: 30 seconds for values, 5 for failures, 15
            // for null values, and a 60-second wait.
            DefaultExpiration = TimeSpan.FromSeconds(30);
            DefaultErrorExpiration = TimeSpan.FromSeconds(5);
            DefaultNullExpiration = TimeSpan.FromSeconds(15);
            DefaultTimeout = TimeSpan.FromSeconds(60);   
        }

        /// <summary>
        /// Each entry is its own lock. Changes to an existing entry are made under lock(entry),
        /// while the dictionary itself is never locked.
        /// </summary>
        readonly ConcurrentDictionary<TKey, CacheEntry<TKey>> _entries = new ConcurrentDictionary<TKey, CacheEntry<TKey>>();

        ICancellationStrategy _cancellationStrategy;

        public TimeSpan? DefaultExpiration { get; set; }
        public TimeSpan? DefaultErrorExpiration { get; set; }
        public TimeSpan? DefaultNullExpiration { get; set; }
        public TimeSpan? DefaultTimeout { get; set; }
        public bool DefaultGetStaleIfExpired { get; set; }
        public bool DefaultGetStaleOnFailedReload { get; set; }
        public DateTimeOffset? DefaultForceReloadBefore { get; set; }

        /// <summary>
        /// Caller's preference for which cancellation strategy should apply. Only for backwards compatibility for my own clients. Do not use for new code
        /// </summary>
        public ICancellationStrategy CancellationStrategy { get => _cancellationStrategy ?? ( _cancellationStrategy = new TaskRunStrategy() ); set => _cancellationStrategy = value; }

        /// <summary>
        /// Whether there are any entries in the cache.
        /// </summary>
        public bool Any() => _entries.Count > 0;

        /// <summary>
        /// A listing of all the keys in the cache.
        /// </summary>
        public List<TKey> Keys => _entries.Keys.ToList();

        /// <summary>
        /// Removes all items from the cache.
        /// </summary>
        public void Clear()
        {
            // Keys returns a snapshot, so entries added during Clear are kept. A key another
            // thread removes first fails TryRemove here and is discarded only once.
            foreach (var key in _entries.Keys)
            {
                if (_entries.TryRemove(key, out var entry))
                {
                    _discardEntry(key, entry);
                }
            }
        }

        /// <summary>
        /// Gets the CacheEntry instance for a key, if it exists.
        /// </summary>
        internal bool TryGetCacheEntry(TKey key, out CacheEntry<TKey> entry)
        {
            return _entries.TryGetValue(key, out entry);
        }

        /// <summary>
        /// Determines whether the cache contains an item with the specified key (no matter whether it's expired or not)
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            // A Failed entry counts as absent. Pending and expired entries count as present.
            return _entries.TryGetValue(key, out var item) && !(item.State == CacheEntryState.Failed);
        }

        /// <summary>
        /// Gets the state of a cache entry for a given key, including its current state and whether it is expired.
        /// This is for information purposes only and should not be used in lieu of checking the return of Try* methods.
        /// </summary>
        /// <param name="key">Cache entry key</param>
        /// <returns>Current state of provided cache key</returns>
        public CacheEntryState GetKeyState(TKey key)
        {
            if (!_entries.TryGetValue(key, out var entry))
            {
                return CacheEntryState.None;
            }

            // Read once so both checks agree even if the entry expires between them.
            var expired = entry.IsExpired;

            if (entry.State == CacheEntryState.Populated && expired)
            {
                return CacheEntryState.PopulatedExpired;
            }

            if (entry.State == CacheEntryState.Failed && expired)
            {
                return CacheEntryState.FailedExpired;
            }

            return entry.State;
        }

        /// <summary>
        /// Try to add an item to the cache with the provided value.
        /// If value is null, the value will be cached and will count as 'successfully cached' and a value of true will be returned.
        /// </summary>
        /// <param name="key">The item key</param>
        /// <param name="value">The item value</param>
        /// <param name="expiration">Amount of time to allow cached value to live. Use null to allow cache entry to remain in perpetuity.</param>
        /// <returns>True if item was successfully cached, otherwise false</returns>
        public bool TryAdd<TResult>(TKey key, TResult value, TimeSpan? expiration = null)
        {
            CacheEntry<TKey> candidate = null;
            var entry = _entries.GetOrAdd(key, _ =>
            {
                var newEntry = new CacheEntry<TKey>()
                {
                    Id = key,
                    Data = value,
                    State = CacheEntryState.Populated,
                    Created = DateTimeOffset.UtcNow,
                    Expiration = _resolveExpiration(value, expiration),
                };
                candidate = newEntry;
                return newEntry;
            });

            // GetOrAdd may run the factory and still keep another thread's entry. The value was
            // stored only when the returned entry is this call's own candidate.
            if (ReferenceEquals(entry, candidate))
            {
                return true;
            }

            CancellationTokenSource superseded = null;
            bool added;
            lock (entry)
            {
                // A populated, unexpired value is never overwritten here. Anything else, including
                // Pending or Failed entries, takes the new value.
                if (entry.State == CacheEntryState.Populated && !entry.IsExpired)
                {
                    added = false;
                }
                else
                {
                    // An explicit value replaces whatever the entry holds, including a refresh that
                    // is still in flight. That refresh is turned onto its cancellation source and is
                    // invalidated through the generation, so when it eventually re-enters the lock
                    // it finds itself superseded and backs off.
                    entry.Generation++;
                    // completes each awaiting caller
                    entry.TaskCompletionSource?.TrySetResult(value);
                    entry.TaskCompletionSource = null;
                    entry.FactoryStartedAt = null;
                    superseded = entry.CancellationSource;
                    entry.CancellationSource = null;

                    entry.Data = value;
                    entry.State = CacheEntryState.Populated;
                    entry.Created = DateTimeOffset.UtcNow;
                    entry.Expiration = _resolveExpiration(value, expiration);
                    entry.LastError = null;
                    entry.LastException = null;

                    added = true;
                }
            }
            // Cancel runs registered callbacks synchronously, so it is called outside the entry
            // lock.
            _cancelSuperseded(superseded);

            return added;
        }

        /// <summary>
        /// Try to get an item from the cache. Returns false if the item was not found, or if it was found but expired.
        /// </summary>
        /// <param name="key">The item key</param>
        /// <param name="value">The cached value</param>
        /// <param name="getStaleIfExpired">Whether or not to return the existing cached value if it exists but is expired. Absence of a value will cause this call to fallback to the default configured for this cache instance.</param>
        /// <returns>True if value was found and valid, otherwise false</returns>
        /// <exception cref="CacheInvalidCastException">If the type of the item in the cache is not the same as TResult</exception>
        public bool TryGet<TResult>(TKey key, out TResult value, bool? getStaleIfExpired = null, bool throwIfWrongType = true)
        {
            if (_entries.TryGetValue(key, out var entry) && entry.HasData)
            {
                // The empty branch is the type match. The else-if lets null data through only for
                // a reference or nullable TResult and rejects everything else.
                if (entry.Data is TResult)
                {
                }
                else if (entry.Data != null || default(TResult) != null)
                {
                    if (!throwIfWrongType)
                    {
                        value = default;
                        return false;
                    }
                    throw new CacheInvalidCastException(key?.ToString(), entry.Data?.GetType(), typeof(TResult));
                }

                // The type is checked before expiry, so a wrong type throws even for an expired
                // entry.
                if ((getStaleIfExpired ?? DefaultGetStaleIfExpired) || !entry.IsExpired)
                {
                    value = (TResult)entry.Data;
                    return true;
                }
            }

            value = default;
            return false;
        }

        public async Task<(bool Success, TResult Value)> TryGetAsync<TResult>(TKey key, bool? getStaleIfExpired = null, bool throwIfWrongType = true)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                // Read without the lock, so a refresh claimed after this read is not waited on.
                var existing = entry.TaskCompletionSource?.Task;
                // a refresh in flight is awaited before the entry is read
                if ( existing != null )
                {
                    try
                    { 
                        await existing;
                    }
                    catch
                    {
                        // a failed refresh leaves the entry's state to decide below
                    }
                }

                // Here expiry is checked before the type, so an expired entry of the wrong type
                // returns false instead of throwing.
                if (entry.HasData && ((getStaleIfExpired ?? DefaultGetStaleIfExpired) || !entry.IsExpired))
                {
                    if (entry.Data is TResult || entry.Data == null && default(TResult) == null)
                    {
                        return (true, (TResult)entry.Data);
                    }

                    if (throwIfWrongType)
                    {
                        throw new CacheInvalidCastException(key?.ToString(), entry.Data?.GetType(), typeof(TResult));
                    }
                }
            }

            return (false, default);
        }

        /// <summary>
        /// Try to remove item from cache by key
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="key">The item key</param>
        /// <param name="value">The cached value</param>
        /// <returns>True if the value was found and removed from cache, otherwise false</returns>
        /// <exception cref="CacheInvalidCastException">If the type of the item in the cache is not the same as TResult</exception>
        public bool TryRemove<TResult>(TKey key, out TResult value, bool throwIfWrongType = true)
        {
            if (_entries.TryRemove(key, out var entry))
            {
                // User abandoning a value permanently, so it is discarded at once. The
                // generation and the cancellation source are what allow that to reach a
                // refresh which is still running.
                _discardEntry(key, entry);

                // Data is still readable after the discard, which clears only the refresh state.
                if (entry.Data is TResult)
                {
                    value = (TResult)entry.Data;
                    return true;
                }
                else if (entry.Data == null && default(TResult) == null)
                {
                    value = default;
                    return true;
                }
                else
                {
                    if (!throwIfWrongType)
                    {
                        value = default;
                        return false;
                    }
                    throw new CacheInvalidCastException(key?.ToString(), entry.Data?.GetType(), typeof(TResult));
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Add or update an entry. If expiration is not passed in, will use the default expiration
        /// </summary>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <param name="key">Key where to find item in cache</param>
        /// <param name="value">The value to add to cache</param>
        /// <param name="expiration">Amount of time to allow cached value to live. Use null to allow cache entry to remain in perpetuity.</param>
        /// <returns>The added or updated value</returns>
        public TResult AddOrUpdate<TResult>(TKey key, TResult value, TimeSpan? expiration = default)
        {
            var effectiveExpiration = _resolveExpiration(value, expiration);
            var superseded = default(CancellationTokenSource);

            _entries.AddOrUpdate(
                key,
                _ => new CacheEntry<TKey>()
                {
                    Id = key,
                    Data = value,
                    State = CacheEntryState.Populated,
                    Created = DateTimeOffset.UtcNow,
                    Expiration = effectiveExpiration
                },
                (_, existingEntry) =>
                {
                    lock (existingEntry)
                    {
                        // The generation bump and the promise completion happen even when the
                        // value turns out equal. Any running refresh is dropped either way, and
                        // its waiters receive this value.
                        existingEntry.Generation++;
                        // completes each awaiting caller
                        existingEntry.TaskCompletionSource?.TrySetResult(value);
                        existingEntry.TaskCompletionSource = null;
                        existingEntry.FactoryStartedAt = null;
                        // The update delegate can run more than once under contention, and its
                        // first run already cleared CancellationSource. Only the first captured
                        // source is kept, so a retry cannot overwrite it with null.
                        if (superseded == null)
                        {
                            superseded = existingEntry.CancellationSource;
                        }
                        existingEntry.CancellationSource = null;
                        existingEntry.LastError = null;
                        existingEntry.LastException = null;

                        // Only a Populated entry holding a TResult that equals the new value keeps
                        // its data. A Failed or Pending entry, or data of another type, is
                        // overwritten.
                        if (existingEntry.State == CacheEntryState.Populated && existingEntry.Data is TResult existingValue)
                        {
                            var areEqual = EqualityComparer<TResult>.Default.Equals(value, existingValue);
                            if (areEqual)
                            {
                                // same value: only the timestamps are renewed
                                existingEntry.Created = DateTimeOffset.UtcNow;
                                existingEntry.Expiration = effectiveExpiration;
                                return existingEntry;
                            }
                        }

                        existingEntry.Data = value;
                        existingEntry.State = CacheEntryState.Populated;
                        existingEntry.Created = DateTimeOffset.UtcNow;
                        existingEntry.Expiration = effectiveExpiration;
                    }
                    return existingEntry;
                }
            );

            _cancelSuperseded(superseded);
            return value;
        }

        /// <summary>
        /// Reloads a value through the factory whether or not a valid value is already cached, and stores the result.
        /// </summary>
        public Task<TResult> AddOrUpdateAsync<TResult>(TKey key, Func<CancellationToken, Task<TResult>> factoryAsync, TimeSpan? expiration = null, TimeSpan? errorExpiration = null, TimeSpan? nullExpiration = null, bool? getStaleIfExpired = null, CancellationToken? cancellationToken = null, TimeSpan? timeout = null)
        {
            return _setFromFactoryAsync(key, factoryAsync, true, expiration, errorExpiration, nullExpiration, getStaleIfExpired, cancellationToken, timeout, null);
        }

        [Obsolete]
        public Task<TResult> GetOrAddAsync<TResult>(TKey key, Func<TResult> factory, TimeSpan? expiration = null, CancellationToken? cancellationToken = null, TimeSpan? timeout = null)
        {
            if (cancellationToken == null && timeout == null)
            {
                return GetOrAddAsync(
                    key,
                    async _ => await Task.Run(factory),
                    expiration: expiration,
                    errorExpiration: null,
                    nullExpiration: null,
                    getStaleIfExpired: null,
                    cancellationToken: null,
                    timeout: null
                );
            }
            return GetOrAddAsync(key, CancellationStrategy.ToCancellable(factory), expiration, cancellationToken: cancellationToken, timeout: timeout);
        }

        [Obsolete]
        public Task<TResult> GetOrAddAsync<TResult>(TKey key, Func<Task<TResult>> factoryAsync, TimeSpan? expiration = null, CancellationToken? cancellationToken = null, TimeSpan? timeout = null)
        {
            if (cancellationToken == null && timeout == null)
            {
                return GetOrAddAsync(
                    key,
                    async _ => await factoryAsync(),
                    expiration: expiration,
                    errorExpiration: null,
                    nullExpiration: null,
                    getStaleIfExpired: null,
                    cancellationToken: null,
                    timeout: null
                );
            }
            return GetOrAddAsync(key, CancellationStrategy.ToCancellable(factoryAsync), expiration, cancellationToken: cancellationToken, timeout: timeout);
        }

        /// <summary>
        /// Get value from the cache, adding it first, and returning that if it does not exist or is expired.
        /// </summary>
        /// <typeparam name="TResult">Parameter type</typeparam>
        /// <param name="key">Cache key</param>
        /// <param name="factoryAsync">Method to return value to add.</param>
        /// <returns>Value previously in cache, or the return value of factoryAsync if cache is empty or expired.</returns>
        /// <exception cref="CacheInvalidCastException">If the cached value is of a type that cannot be coersed to TResult.</exception>
        /// <exception cref="CacheOperationCancelledException">If the timeout token is cancelled or another cancellation token is cancelled.</exception>
        /// <exception cref="CacheOperationFailedException">If factoryAsync fails.</exception>
        public Task<TResult> GetOrAddAsync<TResult>(TKey key, Func<Task<TResult>> factoryAsync) => this.GetOrAddAsync(key, async _ => await factoryAsync());

        /// <summary>
        /// Get value from the cache, adding it first, and returning that if it does not exist or is expired.
        /// This guarantees that a single instance of TKey will trigger at most one execution of the factoryAsync method.
        /// </summary>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <param name="key">Cache key</param>
        /// <param name="factoryAsync">Method to return value to add.</param>
        /// <param name="expiration">Amount of time to allow cached value to live. Use null to allow cache entry to remain in perpetuity.</param>
        /// <param name="errorExpiration">Amount of time to cache a failure (exception). Use null to indefinitely cache a failure. Exceptions will never be cached if this is not set.</param>
        /// <param name="nullExpiration">Amount of time to cache a null value. Will fall back to expiration if not set.</param>
        /// <param name="getStaleIfExpired">Whether or not the cache should fallback to returning the last cached value if it fails to retrieve a new value (or times out). Example usage is for starting up an application with a warm cache but where initialization code may time out waiting for a result. Note that timeouts must be configured to use this successfully.</param>
        /// <param name="cancellationToken">Monitors request cancellation from external source</param>
        /// <param name="timeout">Amount of time to wait before issuing request cancellation. Falls back to DefaultTimeout when not set.</param>
        /// <returns></returns>
        public async Task<TResult> GetOrAddAsync<TResult>(TKey key, Func<CancellationToken, Task<TResult>> factoryAsync, TimeSpan? expiration = null, TimeSpan? errorExpiration = null, TimeSpan? nullExpiration = null, bool? getStaleIfExpired = null, CancellationToken? cancellationToken = null, TimeSpan? timeout = null, DateTimeOffset? forceReloadBefore = null)
        {
            if (!forceReloadBefore.HasValue)
            {
                forceReloadBefore = DefaultForceReloadBefore;
            }

            // Lock-free fast path. Created must be strictly later than forceReloadBefore, so with
            // forceReloadBefore at T, an entry created at or before T goes on to the factory.
            if (_entries.TryGetValue(key, out var existingEntry) &&
                    (!forceReloadBefore.HasValue || existingEntry.Created > forceReloadBefore) &&
                    existingEntry.State == CacheEntryState.Populated && !existingEntry.IsExpired)
            {
                // The cached value is returned without waiting on any refresh that may be running,
                // and a wrong type throws CacheInvalidCastException.
                return _castResult<TResult>(key, existingEntry.Data);
            }

            return await _setFromFactoryAsync(key, factoryAsync, false, expiration, errorExpiration, nullExpiration, getStaleIfExpired, cancellationToken, timeout, forceReloadBefore);
        }

        async Task<TResult> _setFromFactoryAsync<TResult>(TKey key, Func<CancellationToken, Task<TResult>> factoryAsync, bool forced, TimeSpan? expiration, TimeSpan? errorExpiration, TimeSpan? nullExpiration, bool? getStaleIfExpired, CancellationToken? cancellationToken, TimeSpan? timeout, DateTimeOffset? forceReloadBefore)
        {
            expiration ??= DefaultExpiration;
            errorExpiration ??= DefaultErrorExpiration;
            nullExpiration ??= DefaultNullExpiration;
            // A forced reload reads DefaultGetStaleOnFailedReload instead of
            // DefaultGetStaleIfExpired. From here on the flag is never null, so the .Value reads
            // below always have a value.
            getStaleIfExpired ??= forced ? DefaultGetStaleOnFailedReload : DefaultGetStaleIfExpired;

            // The source is created before the entry is looked up, so the caller's timeout is
            // already running while it waits for the entry lock.
            var cancellationSource = _createCancellationSource(cancellationToken, timeout);
            var entry = _getOrCreateEntry(key, expiration, errorExpiration, out var isNew);

            long generation = 0;
            CancellationTokenSource superseded = null;
            TaskCompletionSource<object> promise;
            bool execute;

            lock (entry)
            {
                // An entry only exposes its value while it is usable. A failed one must not,
                // because it is the record of a failure, and a populated one past its
                // expiration is stale. A failure whose error expiration has lapsed is
                // replaced too rather than surfaced. A caller that was made to wait can still
                // fall back to the previous value when it chooses.
                var needsRefresh = ((entry.State == CacheEntryState.Failed || entry.IsExpired) &&
                                    !entry.IsErrorCached) ||
                                   (!forced && forceReloadBefore.HasValue &&
                                    entry.Created < forceReloadBefore.Value);

                // A new entry already carries a pending promise from _getOrCreateEntry, and
                // _claimRefresh keeps it. Callers that reached the entry before this claim
                // therefore wait on this refresh. A running refresh is replaced only when it
                // cannot satisfy this caller; an idle entry is refreshed when forced or stale.
                if (isNew || (entry.IsRefreshing
                                  ? !_isSatisfiedByRunningRefresh(entry, forced, forceReloadBefore)
                                  : (forced || needsRefresh)))
                {
                    // The superseded source is only returned here; it is cancelled after the lock
                    // is released.
                    superseded = _claimRefresh(entry, cancellationSource, forced, out promise, out generation);
                    execute = true;
                }
                else if (entry.IsRefreshing)
                {
                    // A refresh already running covers this caller. Wait on it rather than
                    // starting another.
                    promise = entry.TaskCompletionSource;
                    execute = false;
                }
                else
                {
                    // Nothing to wait on; the entry is used as it stands.
                    promise = null;
                    execute = false;
                }
            }

            if (execute)
            {
                // Cancellation, not just a timeout: the superseded factory sees it at its
                // next await and its result is then discarded by the generation above.
                _cancelSuperseded(superseded);
                object result;
                try
                {
                    // The factory task is not awaited. Its outcome reaches this caller and every
                    // waiter only through the promise, which it completes under the entry lock.
                    // The cancellation source passes to it and is disposed in its finally, which
                    // is why this branch returns before reaching the try whose finally disposes
                    // the source.
                    _ = _executeTaskFactoryAsync(entry, factoryAsync, promise, generation, cancellationSource, expiration, nullExpiration, errorExpiration);
                    
                    // TryAdd and AddOrUpdate can also complete this promise with their own value,
                    // so the result goes through _castResult rather than being assumed to be
                    // TResult.
                    result = await promise.Task;
                }
                catch
                {
                    if (getStaleIfExpired.Value)
                    {
                        if (_tryReadStale<TResult>(entry, out var stale))
                        {
                            return stale;
                        }
                    }
                    throw;
                }
                return _castResult<TResult>(key, result);
            }

            // Waits on the refresh already running, bounded by this caller's timeout and
            // cancellation token.
            try
            {
                if (promise != null)
                {
                    // A delay of Timeout.Infinite completes only through cancellation, so this
                    // task finishes when the caller's timeout or token fires. A waiter giving up
                    // does not cancel the refresh itself.
                    var waitingTask = Task.Delay(Timeout.Infinite, cancellationSource.Token);
                    if (await Task.WhenAny(promise.Task, waitingTask) != promise.Task)
                    {
                        return getStaleIfExpired.Value && _tryReadStale<TResult>(entry, out var staleOnTimeout)
                                ? staleOnTimeout
                                : throw new CacheOperationCancelledException($"Timed out waiting for the value for '{key}'.");
                    }
                    // the factory's own exceptions are observed by each waiter below
                    try { await promise.Task; } catch { }
                }

                if (entry.State == CacheEntryState.Populated)
                {
                    return _castResult<TResult>(key, entry.Data);
                }
                if (entry.State == CacheEntryState.Failed)
                {
                    return getStaleIfExpired.Value && _tryReadStale<TResult>(entry, out var stale)
                            ? stale
                            : throw new CacheOperationFailedException($"Cached result for '{key}' was a failure.", entry.LastException);
                }
                // Reached when the entry is neither Populated nor Failed after the wait, for
                // example still Pending after _discardEntry failed its promise.
                throw new CacheOperationCancelledException($"No value was produced for '{key}'.");
            }
            finally
            {
                // Only callers that did not start a refresh get here. A source handed to
                // _executeTaskFactoryAsync is disposed there instead.
                cancellationSource?.Dispose();
            }
        }

        CacheEntry<TKey> _getOrCreateEntry(TKey key, TimeSpan? expiration, TimeSpan? errorExpiration, out bool isNew)
        {
            // A new entry's promise is owned by its factory, which runs outside the entry
            // lock. Under a synchronous continuation, checkers blocked on the lock would
            // all wake on the completing thread and serialize behind it rather than
            // proceeding in parallel.
            CacheEntry<TKey> candidate = null;
            var entry = _entries.GetOrAdd(key, _ =>
            {
                var newEntry = new CacheEntry<TKey>()
                {
                    Id = key,
                    State = CacheEntryState.Pending,
                    Created = DateTimeOffset.UtcNow,
                    Expiration = expiration,
                    ErrorExpiration = errorExpiration,
                    TaskCompletionSource = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously)
                };
                candidate = newEntry;
                return newEntry;
            });

            isNew = ReferenceEquals(entry, candidate);

            return entry;
        }

        static bool _tryReadStale<TResult>(CacheEntry<TKey> entry, out TResult value)
        {
            if (entry.HasData)
            {
                if (entry.Data is TResult t)
                {
                    value = t;
                    return true;
                }
                if (entry.Data == null && default(TResult) == null)
                {
                    value = default;
                    return true;
                }
            }
            value = default;
            return false;
        }

        TimeSpan? _resolveExpiration(object value, TimeSpan? expiration, TimeSpan? nullExpiration = null)
            => value != null ? expiration ?? DefaultExpiration : nullExpiration ?? DefaultNullExpiration ?? expiration ?? DefaultExpiration;

        CancellationTokenSource _createCancellationSource(CancellationToken? cancellationToken, TimeSpan? timeout)
        {
            // CancellationToken.None is treated as no token, because linking to it adds nothing.
            var cancellationSource = cancellationToken.HasValue && cancellationToken.Value != CancellationToken.None ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value) : new CancellationTokenSource();

            // A zero or negative timeout leaves the source without a deadline. When nothing is
            // passed, DefaultTimeout applies, 60 seconds unless changed; if it was set to null,
            // there is no deadline.
            timeout ??= DefaultTimeout;
            if (timeout.HasValue && timeout > TimeSpan.Zero)
            {
                cancellationSource.CancelAfter(timeout.Value);
            }

            return cancellationSource;
        }

        static TResult _castResult<TResult>(TKey key, object value)
        {
            if (value is TResult)
            {
                return (TResult) value;
            }

            if (value == null && default(TResult) == null)
            {
                return default;
            }

            throw new CacheInvalidCastException(key?.ToString(), value?.GetType(), typeof(TResult));
        }

        /// <summary>
        /// Claims the entry for a new refresh. The generation moves on, which invalidates
        /// any refresh still running, and its cancellation source is replaced: that source
        /// carries the caller's timeout and cancellation token, and the superseded refresh
        /// is cancelled through it so an abandoned factory stops rather than running on.
        /// The promise is kept while it is still pending, because another caller may
        /// already be awaiting it. Must be called with the entry lock held. Note that this method doesn't cancel superseded
        /// refresh because its called inside the entry lock and its cheaper to pass it back out to do the cancelling
        /// </summary>
        static CancellationTokenSource _claimRefresh(CacheEntry<TKey> entry, CancellationTokenSource cancellationSource, bool forced, out TaskCompletionSource<object> promise, out long generation)
        {
            var superseded = entry.CancellationSource;
            var priorPromise = entry.TaskCompletionSource;
            // A completed promise cannot deliver a second result, so only then is it replaced.
            if (priorPromise == null || priorPromise.Task.IsCompleted)
            {
                entry.TaskCompletionSource = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            promise = entry.TaskCompletionSource;
            generation = ++entry.Generation;
            // This is the start time that _isSatisfiedByRunningRefresh compares against
            // forceReloadBefore.
            entry.FactoryStartedAt = DateTimeOffset.UtcNow;
            entry.CurrentRefreshIsForced = forced;
            entry.CancellationSource = cancellationSource;
            // When the same source is reattached, nothing is returned, so the caller never cancels
            // its own refresh.
            return ReferenceEquals(superseded, cancellationSource) ? null : superseded;
        }

        /// <summary>
        /// Cancels a source whose refresh has been superseded. A source that has already
        /// been disposed is already as dead as cancelling it would make it.
        /// </summary>
        static void _cancelSuperseded(CancellationTokenSource source)
        {
            try { source?.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Invalidates an entry that is being abandoned permanently by an explicit removal.
        /// Bumping the generation is what stops a factory that is still running from
        /// writing its result back in behind the caller's back, and cancelling its source
        /// is what stops that refresh running at all.
        /// </summary>
        void _discardEntry(TKey key, CacheEntry<TKey> entry)
        {
            CancellationTokenSource superseded;
            TaskCompletionSource<object> promise;
            lock (entry)
            {
                entry.Generation++;
                entry.FactoryStartedAt = null;
                entry.CurrentRefreshIsForced = false;
                superseded = entry.CancellationSource;
                entry.CancellationSource = null;
                // The promise is detached under the lock and failed only after the lock is
                // released.
                promise = entry.TaskCompletionSource;
                entry.TaskCompletionSource = null;
            }
            _cancelSuperseded(superseded);
            // Anyone waiting on the abandoned refresh must not be left waiting on it:
            // that abandoned take would wait forever on a promise nobody will complete.
            promise?.TrySetException(new CacheOperationCancelledException(
                    $"The cache entry for '{key}' was discarded before a value was produced."));
        }

        /// <summary>
        /// Whether a refresh which is already in flight will satisfy a caller that has
        /// asked for a refresh on its own terms. A forced request also needs the forced
        /// refresh to be the one that was started, and a refresh started before
        /// forceReloadBefore does not count.
        /// </summary>
        static bool _isSatisfiedByRunningRefresh(CacheEntry<TKey> entry, bool forced, DateTimeOffset? forceReloadBefore)
        {
            if (forced && !entry.CurrentRefreshIsForced)
            {
                return false;
            }
            // FactoryStartedAt is null when no start is recorded. The lifted comparison is then
            // false, so the running refresh does not count. A refresh started exactly at
            // forceReloadBefore does not count either.
            if (forceReloadBefore.HasValue && !(entry.FactoryStartedAt > forceReloadBefore.Value))
            {
                return false;
            }
            return true;
        }

        async Task _executeTaskFactoryAsync<TResult>(CacheEntry<TKey> entry, Func<CancellationToken, Task<TResult>> factoryAsync, TaskCompletionSource<object> completionSource, long generation, CancellationTokenSource cancellationSource, TimeSpan? expiration, TimeSpan? nullExpiration, TimeSpan? errorExpiration)
        {
            try
            {
                // The factory runs outside the lock; only publishing its result takes the lock.
                TResult newData = await factoryAsync(cancellationSource.Token);

                lock (entry)
                {
                    // A newer request took over while this one ran. Its value belongs to a
                    // request which is no longer wanted, so it is dropped; the newer
                    // refresh owns the entry and will publish its own result.
                    if (entry.Generation != generation)
                    {
                        return;
                    }

                    entry.Data = newData;
                    entry.Created = DateTimeOffset.UtcNow;
                    entry.State = CacheEntryState.Populated;
                    entry.LastError = null;
                    entry.LastException = null;

                    entry.Expiration = _resolveExpiration(newData, expiration, nullExpiration);
                    // ErrorExpiration is recorded on success too, so the entry keeps the window
                    // that applies to its next failure.
                    entry.ErrorExpiration = errorExpiration;
                    entry.CancellationSource = null;
                    entry.TaskCompletionSource = null;
                    entry.FactoryStartedAt = null;
                    
                    // This completes while the lock is still held. The promise was created with
                    // RunContinuationsAsynchronously, so awaiters do not run inline under the
                    // lock.
                    completionSource.TrySetResult(newData);
                }
            }
            catch (OperationCanceledException e)
            {
                lock (entry)
                {
                    // A superseded refresh leaves the promise alone. _claimRefresh keeps a
                    // still-pending promise for the newer refresh, so its waiters get that
                    // refresh's outcome rather than this one.
                    if (entry.Generation != generation)
                    {
                        return;
                    }

                    entry.State = CacheEntryState.Failed;
                    entry.LastError = DateTimeOffset.UtcNow;
                    entry.LastException = e;
                    entry.ErrorExpiration = errorExpiration;
                    entry.CancellationSource = null;
                    entry.TaskCompletionSource = null;
                    entry.FactoryStartedAt = null;

                    // Cancellation is reported as CacheOperationCancelledException and other
                    // failures as CacheOperationFailedException. Both leave the entry Failed with
                    // the original exception in LastException.
                    completionSource.TrySetException(new CacheOperationCancelledException("Cache factory task was cancelled", e));
                }
            }
            catch (Exception e)
            {
                lock (entry)
                {
                    if (entry.Generation != generation)
                    {
                        return;
                    }

                    entry.State = CacheEntryState.Failed;
                    entry.LastError = DateTimeOffset.UtcNow;
                    entry.LastException = e;
                    entry.ErrorExpiration = errorExpiration;
                    entry.CancellationSource = null;
                    entry.TaskCompletionSource = null;
                    entry.FactoryStartedAt = null;

                    completionSource.TrySetException(new CacheOperationFailedException($"Unable to create and cache result for '{entry.Id}'.", e));
                }
            }
            finally
            {
                lock (entry)
                {
                    // A newer refresh may have attached its own source, so only this refresh's
                    // source is detached.
                    if (ReferenceEquals(entry.CancellationSource, cancellationSource))
                    {
                        entry.CancellationSource = null;
                    }
                    
                    // The source is disposed here whether or not it is still attached to the
                    // entry. A caller that captured it as a superseded source may therefore find
                    // it disposed, which is why _cancelSuperseded swallows
                    // ObjectDisposedException.
                    cancellationSource.Dispose();
                }
            }
        }

    }
}
