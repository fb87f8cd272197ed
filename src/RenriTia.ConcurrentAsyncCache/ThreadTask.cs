/*
 * Runs a worker on its own background thread and exposes the outcome as a task, which the thread
 * completes through a TaskCompletionSource with a result or an exception. _FromThread starts that
 * thread and races the task against a delay bound to the optional token and timeout. If the delay
 * finishes first, it tries to abort the thread and throws OperationCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenriTia.ConcurrentAsyncCache;

public static class ThreadTask
{
    public static Task<T> Run<T>(Func<T> worker, CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null)
    {
        var tcs = new TaskCompletionSource<T>();

        return _FromThread(new Thread(() =>
        {
            try
            {
                var result = worker();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }), tcs, cancellationToken, timeout);
    }

    public static Task<T> Run<T>(Func<Task<T>> worker, CancellationToken? cancellationToken = null,
        TimeSpan? timeout = null)
    {
        var tcs = new TaskCompletionSource<T>();

        // The async lambda keeps the thread only until the first incomplete await, while tcs still
        // receives the final outcome.
        return _FromThread(new Thread(async () =>
        {
            try
            {
                var result = await worker();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }), tcs, cancellationToken, timeout);
    }

    private static async Task<T> _FromThread<T>(Thread thread, TaskCompletionSource<T> tcs,
        CancellationToken? cancellationToken = null, TimeSpan? timeout = null)
    {
        thread.IsBackground = true;
        thread.Start();

        // the delay is cancelled once the worker finishes, so its timer does not outlive the call
        using var delayCancellation = cancellationToken.HasValue
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value)
            : new CancellationTokenSource();
        // With no timeout the delay lasts 24 hours; cancelling the token ends the delay as
        // cancelled, so WhenAny returns it.
        var timeoutTask = Task.Delay(timeout ?? TimeSpan.FromHours(24), delayCancellation.Token);

        var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
        if (completedTask == tcs.Task)
        {
            delayCancellation.Cancel();
            // Result rethrows a worker failure wrapped in AggregateException.
            return tcs.Task.Result;
        }

        try
        {
            // Any exception from Abort is ignored, so the caller still gets
            // OperationCanceledException.
            thread.Abort();
        }
        catch (Exception)
        {
            // ignored
        }

        throw new OperationCanceledException();
    }
}
