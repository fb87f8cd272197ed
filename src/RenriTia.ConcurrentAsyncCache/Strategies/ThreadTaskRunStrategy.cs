/*
 * Turns plain or task-returning value factories into delegates that take a cancellation token,
 * running each call on its own background thread through ThreadTask.Run with no timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenriTia.ConcurrentAsyncCache.Strategies;

public class ThreadTaskRunStrategy : ICancellationStrategy
{
    /// <inheritdoc/>
    public Func<CancellationToken, Task<TResult>> ToCancellable<TResult>(Func<TResult> valueFactory)
    {
        // Each call of the returned delegate starts a new thread.
        return async (token) => await ThreadTask.Run(valueFactory, cancellationToken: token);
    }

    /// <inheritdoc/>
    public Func<CancellationToken, Task<TResult>> ToCancellable<TResult>(Func<Task<TResult>> valueFactory)
    {
        return async (token) => await ThreadTask.Run(valueFactory, cancellationToken: token);
    }
}
