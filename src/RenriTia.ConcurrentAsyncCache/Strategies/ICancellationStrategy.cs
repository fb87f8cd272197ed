namespace RenriTia.ConcurrentAsyncCache.Strategies;

/// <summary>
/// Both overloads return the same token-taking async shape, so synchronous and asynchronous
/// factories are handled alike.
/// </summary>
public interface ICancellationStrategy
{
    /// <summary>Wraps the provided synchronous valueFactory in a cancellable asynchronous function.</summary>
    Func<CancellationToken, Task<TResult>> ToCancellable<TResult>(Func<TResult> valueFactory);

    /// <summary>Wraps the provided asynchronous valueFactory in a cancellable asynchronous function.</summary>
    Func<CancellationToken, Task<TResult>> ToCancellable<TResult>(Func<Task<TResult>> valueFactory);
}
