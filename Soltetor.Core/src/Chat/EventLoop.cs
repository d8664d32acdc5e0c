using System.Collections.Concurrent;

namespace Soltetor.Core.Chat;

/// <summary>
/// A single thread that runs posted work in order.
/// </summary>
public sealed class EventLoop : SynchronizationContext, IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

    public EventLoop(string name = "soltetor-chat")
    {
        // Because the thread is a background thread, the process can exit with work still queued.
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    private void Run()
    {
        // Awaits inside posted work resume on this same thread.
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work.Callback(work.State); }
            catch (Exception ex) { CoreLog.E("SoltetorLoop", "Unhandled", ex); }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => TryAdd(d, state);

    /// <summary>False after Dispose, when Add throws and the work is discarded.</summary>
    private bool TryAdd(SendOrPostCallback d, object? state)
    {
        try { _queue.Add((d, state)); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        // When already on the loop, the work runs inline; waiting on the queue would deadlock.
        if (IsCurrent) { d(state); return; }
        using var done = new ManualResetEventSlim();
        // After Dispose the work is discarded and Send returns without waiting.
        if (TryAdd(s => { try { d(s); } finally { done.Set(); } }, state)) done.Wait();
    }

    public void Run(Action action) => Post(_ => action(), null);

    /// <summary>
    /// Exceptions are logged here, because an async void callback would otherwise escape the loop's
    /// catch.
    /// </summary>
    public void Launch(Func<Task> job) => Post(async _ =>
    {
        try { await job(); }
        catch (Exception ex) { CoreLog.E("SoltetorLoop", "Job failed", ex); }
    }, null);

    public Task<T> Invoke<T>(Func<T> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryAdd(_ => { try { tcs.SetResult(func()); } catch (Exception ex) { tcs.SetException(ex); } }, null))
            tcs.SetCanceled();
        return tcs.Task;
    }

    public Task Invoke(Action action) => Invoke(() => { action(); return true; });

    /// <summary>
    /// <see cref="Invoke{T}"/> for an async job: the task completes when the job does, or at once
    /// when the loop no longer takes work.
    /// </summary>
    public Task InvokeAsync(Func<Task> job)
    {
        // After Dispose the job is skipped and the task reports success.
        if (_queue.IsAddingCompleted) return Task.CompletedTask;
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try { await job(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    public void Dispose() => _queue.CompleteAdding();
}
