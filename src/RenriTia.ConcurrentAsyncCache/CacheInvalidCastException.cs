using System;

namespace RenriTia.ConcurrentAsyncCache;

/// <summary>
/// Thrown when a cached value is read as a type that it is not.
/// </summary>
public class CacheInvalidCastException : InvalidCastException
{
    public CacheInvalidCastException(string key, Type actualType, Type requestedType)
        : base($"The cached value for '{key}' is of type '{actualType?.FullName ?? "null"}' and cannot be read as '{requestedType?.FullName}'.")
    {
    }
}
