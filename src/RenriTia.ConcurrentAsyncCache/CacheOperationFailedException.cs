using System;

namespace RenriTia.ConcurrentAsyncCache;

/// <summary>
/// Thrown when the wait for a cache item ended with an exception rather than a value/null.
/// </summary>
public class CacheOperationFailedException : Exception
{
    /// <summary>
    /// Derives from Exception, not OperationCanceledException, so cancellation handlers do not
    /// catch it.
    /// </summary>
    public CacheOperationFailedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the failure that ended the wait as InnerException.
    /// </summary>
    public CacheOperationFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
