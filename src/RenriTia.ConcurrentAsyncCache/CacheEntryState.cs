namespace RenriTia.ConcurrentAsyncCache;

/// <summary>
/// None is 0, so a default or uninitialized value reads as a missing or evicted entry. Each expired
/// state is its fresh counterpart plus one: Populated 2 becomes PopulatedExpired 3, and Failed 4
/// becomes FailedExpired 5.
/// </summary>
public enum CacheEntryState
{
    /// <summary>Typically not returned to end users, but rather it is used to indicate that a cache entry doesn't exist or has been evicted.</summary>
    None = 0,

    /// <summary>Indicates an in-progress call to the async getter.</summary>
    Pending = 1,

    /// <summary>Indicates that the cache entry is populated, but not yet expired.</summary>
    Populated = 2,

    /// <summary>Indicates that the cache entry is populated, but has expired. It is subject to the current asynchronous getter and population strategy.</summary>
    PopulatedExpired = 3,

    /// <summary>This means the cache entry has a cached exception from the last run of the getter. As such, all values returned are either the 
    /// default value and/or any previously populated, non-expired value.</summary>
    Failed = 4,

    /// <summary>This means the cache entry has a cached exception from the last run of the getter, and has expired. As such, all values returned are either the
    /// default value and/or any previously populated, expired value (subject to a stale policy).</summary>
    FailedExpired = 5,
}
