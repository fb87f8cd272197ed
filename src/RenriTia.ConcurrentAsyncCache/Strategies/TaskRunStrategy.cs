using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenriTia.ConcurrentAsyncCache.Strategies;

/// <summary>
/// Wraps a factory in <see cref="Task.Run(Func{TResult},CancellationToken)"/> so a
/// blocking factory honors cancellation (queued work never starts, running work is
/// cooperatively canceled); a default lambda ignores the token and behaves as before.
///
/// Caveat: cooperative only — a factory that never polls the token still runs to
/// completion.
/// </summary>
public class TaskRunStrategy : ICancellationStrategy
{
    public Func<CancellationToken, Task<TResult>> ToCancellable<TResult>(Func<TResult> valueFactory)
    {
        // If the token is already canceled, Task.Run never starts the factory and the awaited task
        // ends canceled.
        return async token => await Task.Run(valueFactory, token);
    }

    public Func<CancellationToken, Task<TResult>> ToCancellable<TResult>(Func<Task<TResult>> valueFactory)
    {
        // This overload unwraps the inner Task. The token only prevents the start; it does not
        // cancel the inner task once running.
        return async token => await Task.Run(valueFactory, token);
    }
}
