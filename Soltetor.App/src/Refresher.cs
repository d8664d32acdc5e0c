namespace Soltetor.App;

/// <summary>Runs one job at a time: whoever asks while it runs gets the run already under way.</summary>
public sealed class Refresher<T>(Func<Task<T>> run)
{
    private readonly object _gate = new();
    private Task<T>? _running;

    public bool IsRunning => _running is { IsCompleted: false };

    public Task<T> RunAsync()
    {
        lock (_gate) return _running is { IsCompleted: false } running ? running : _running = run();
    }
}
