using System;

namespace RenriTia.ConcurrentAsyncCache;

/// <summary>
/// Thrown when a timed out wait for a cache item completes as canceled rather than as
/// completed.
/// </summary>
public class CacheOperationCancelledException : OperationCanceledException
{
    /// <summary>
    /// Derives from OperationCanceledException, so existing cancellation handlers also catch it.
    /// </summary>
    public CacheOperationCancelledException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying cause as InnerException.
    /// </summary>
    public CacheOperationCancelledException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
