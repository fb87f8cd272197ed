using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenriTia.ConcurrentAsyncCache
{
    /// <summary>
    /// One mutable record per key. This type does no locking of its own, so its readers copy a
    /// field into a local before using it.
    /// </summary>
    public class CacheEntry<TKey>
    {
        /// <summary>
        /// Unique immutable key for the cached item.
        /// </summary>
        public TKey Id;

        /// <summary>
        /// Stored (cached) value of the item.
        /// </summary>
        public object Data;

        /// <summary>
        /// Current state of the cache entry.
        /// </summary>
        public CacheEntryState State;

        /// <summary>
        /// Records when cache entry was saved.
        /// </summary>
        public DateTimeOffset Created;

        /// <summary>
        /// The duration for which a cached item remains in the cache.
        /// </summary>
        public TimeSpan? Expiration;

        /// <summary>
        /// Timestamp of the most recent failed (re)generation; drives error caching.
        /// </summary>
        public DateTimeOffset? LastError;

        /// <summary>
        /// The exception most recently returned by a failed (re)generation.
        /// </summary>
        public Exception LastException;

        /// <summary>
        /// How long to cache the failure (circuit breaker).
        /// </summary>
        public TimeSpan? ErrorExpiration;

        /// <summary>
        /// In-flight/current generation.
        /// </summary>
        internal TaskCompletionSource<object> TaskCompletionSource;

        /// <summary>
        /// Triggers cancellation of the cancellable generation factory.
        /// </summary>
        internal CancellationTokenSource CancellationSource;

        /// <summary>
        /// Generation counter.
        /// </summary>
        internal long Generation;

        /// <summary>
        /// When the current generation started running the user factory.
        /// </summary>
        internal DateTimeOffset? FactoryStartedAt;

        /// <summary>
        /// True if the current in-flight generation was forced.
        /// </summary>
        internal bool CurrentRefreshIsForced;

        public bool IsRefreshing
        {
            get
            {
                // Read the field once, so a concurrent swap of the source cannot leave the null
                // check and the Task read looking at different objects.
                TaskCompletionSource<object> tcs = this.TaskCompletionSource;

                Task<object> task = tcs?.Task;

                // If no generation was ever started, this is false. A faulted or canceled task
                // counts as completed, so it also reports false.
                return !task?.IsCompleted ?? false;
            }
        }

        public bool IsExpiredAt(DateTimeOffset now)
        {
            // A null Expiration never expires. Example: Created 12:00 with Expiration 5 min is
            // expired at exactly 12:05, because the test is <=.
            return this.Expiration is not null
                   && this.Created + this.Expiration <= now;
        }

        public bool IsErrorCachedAt(DateTimeOffset now)
        {
            // A null ErrorExpiration makes the lifted sum null and the comparison false, so the
            // error is not cached. Example: LastError 12:00 plus 30 s is cached until just before
            // 12:00:30.
            return this.LastError is not null
                   && this.LastError + this.ErrorExpiration > now;
        }

        public bool IsExpired => this.IsExpiredAt(DateTimeOffset.UtcNow);

        public bool IsErrorCached => this.IsErrorCachedAt(DateTimeOffset.UtcNow);

        /// <summary>
        /// A Populated state counts as data even when Data is null, so a cached null is a hit.
        /// </summary>
        public bool HasData => this.Data is not null
                               || this.State == CacheEntryState.Populated;
    }
}
