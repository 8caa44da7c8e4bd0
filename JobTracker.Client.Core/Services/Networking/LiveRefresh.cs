namespace JobTracker.Client.Core.Services.Networking;

/// <summary>
/// Runs a view model's live reload only while it can run; otherwise the reload waits for
/// ResumeAsync. Requests made during a read, including from inside it, coalesce into one more read.
/// It never throws: a failed read calls onFailure.
/// </summary>
public sealed class LiveRefresh(Func<bool> canRun, Func<Task> read, Action onFailure)
{
    private bool _pending;
    private bool _running;

    public async Task RequestAsync()
    {
        _pending = true;
        if (_running || !canRun()) return;
        _running = true;
        try
        {
            while (_pending && canRun())
            {
                _pending = false;
                try { await read(); }
                catch { onFailure(); }
            }
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>Runs a deferred reload, if one is waiting.</summary>
    public Task ResumeAsync() => _pending ? RequestAsync() : Task.CompletedTask;
}
