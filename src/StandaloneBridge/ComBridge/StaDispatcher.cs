/*
 * Runs queued work on one dedicated background STA thread, in the order it was queued, and hands
 * each result or exception back through a task. Dispose stops new work from being added; the
 * thread finishes what was already queued and then exits.
 */
using System.Collections.Concurrent;

namespace StandaloneBridge.ComBridge;

public sealed class StaDispatcher : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    public StaDispatcher()
    {
        _thread = new Thread(RunLoop) { IsBackground = true, Name = "ZkComStaThread" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void RunLoop()
    {
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            work();
        }
    }

    public Task<T> InvokeAsync<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps callers' continuations off the STA thread, so they
        // cannot stall the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try
            {
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    public Task InvokeAsync(Action work) => InvokeAsync<object>(() =>
    {
        work();
        return null!;
    });

    public void Dispose() => _queue.CompleteAdding();
}
