using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Client.Core.State;

/// <summary>The server-owned state of a list whose order and filter reload as its whole.</summary>
/// <typeparam name="T">The settings' immutable snapshot.</typeparam>
/// <remarks>
/// A change applies instantly, saves alone, and replaces any change still waiting; only the newest
/// attempt's outcome is applied. A load is discarded or repeated when its generation changes, or
/// while a change is waiting.
/// </remarks>
public sealed class SavedListPreferences<T> where T : class, new()
{
    private readonly Func<Task<CommandResponse<T>>> _read;
    private readonly Func<T, T, Task<CommandResponse<T>>> _save;
    private readonly Func<T, bool> _valid;
    private readonly Func<object> _scope;
    private readonly Func<Task> _refresh;
    private bool _loaded;
    private bool _loading;
    private bool _reloadPending;
    private int _version;
    private T? _pending;
    private T _confirmed = new();

    /// <summary>Fires after applying a changed state; the flag is set when the state was just loaded from the server.</summary>
    public event Action<bool>? Changed;

    /// <summary>Gets whether the server's state has been loaded as the baseline.</summary>
    public bool IsLoaded => _loaded;

    /// <summary>Gets the command that saves the waiting change; a change starts it only while it is not running.</summary>
    public IAsyncRelayCommand SaveCommand { get; }

    /// <summary>Gets retry: resend the waiting snapshot, else load the current one.</summary>
    public IAsyncRelayCommand RetryCommand { get; }

    /// <summary>Initializes the store and its save and retry actions.</summary>
    public SavedListPreferences(Func<Task<CommandResponse<T>>> read,
        Func<T, T, Task<CommandResponse<T>>> save, Func<T, bool> valid,
        Func<object> scope, Func<Task> refresh)
    {
        _read = read;
        _save = save;
        _valid = valid;
        _scope = scope;
        _refresh = refresh;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        RetryCommand = new AsyncRelayCommand(RetryAsync);
    }

    /// <summary>Gets the state as applied instantly; it changes immediately at the user's
    /// request, rather than flowing back from the server. A failed save restores the
    /// last confirmed state.</summary>
    public T Value { get; private set; } = new();

    /// <summary>Gets the last load's or the latest save's failure; empty when there is none.</summary>
    public string Error { get; private set; } = string.Empty;

    /// <summary>Applies and then saves a change; the waiting slot keeps only the newest.</summary>
    public void Change(T value)
    {
        // An invalid value changes nothing: no version bump, no event, no save.
        if (!_valid(value))
            return;
        // Bumping the version makes any load already in flight discard its result, so a late read
        // cannot overwrite this change.
        _version++;
        Value = value;
        _pending = value;
        Changed?.Invoke(false);

        // A running save loop picks up the newest waiting value itself; starting a second one
        // would send two saves at once.
        if (!SaveCommand.IsRunning)
            SaveCommand.Execute(null);
    }

    /// <summary>Forgets the loaded state and applies no load started before now's.</summary>
    public Task InvalidateAsync()
    {
        _loaded = false;
        // Marks a reload so that a load already running, or a save loop ending, loads again
        // instead of keeping a stale result.
        _reloadPending = true;
        return LoadAsync();
    }

    /// <summary>Loads while nothing is loaded, nothing is loading, and no change is waiting.</summary>
    public async Task LoadAsync()
    {
        // A waiting change wins over the server's state; the load is retried later by the save
        // loop or retry.
        if (_loaded || _loading || _pending is not null)
            return;
        _reloadPending = false;
        var scope = _scope();
        var version = _version;
        _loading = true;
        try
        {
            var response = await _read();
            // A change or scope switch during the read makes its result stale; it is dropped
            // without error.
            if (version != _version || scope != _scope())
                return;
            if (!response.Success || response.Data is not { } data || !_valid(data))
            {
                SetError("Your saved list preferences could not be loaded.");
                return;
            }
            _confirmed = data;
            Value = data;
            _loaded = true;
            Error = string.Empty;
            Changed?.Invoke(true);
        }
        catch
        {
            if (version == _version && scope == _scope())
                SetError("Your saved list preferences could not be loaded.");
        }
        finally
        {
            _loading = false;
            // A reload requested during this load runs now, unless a change is waiting.
            if (_reloadPending && _pending is null)
            {
                _loaded = false;
                await LoadAsync();
            }
        }
    }

    private async Task SaveAsync()
    {
        var scope = _scope();
        // Loops while changes keep arriving during each save; a scope change ends it.
        while (_pending is { } value && scope == _scope())
        {
            try
            {
                // The last confirmed state goes along so the server can detect a concurrent
                // change.
                var response = await _save(value, _confirmed);
                if (scope != _scope())
                {
                    // The save can have passed by whatever replaced its connection or scope;
                    // a late confirmation applies to neither.
                    _pending = null;
                    _loaded = false;
                    if (_reloadPending)
                    {
                        await LoadAsync();
                        await _refresh();
                    }
                    return;
                }
                if (!response.Success || response.Data is not { } data || !_valid(data))
                {
                    ForgetUnconfirmed();
                    // On a concurrency conflict the server's current state is loaded and shown,
                    // with a notice once it has loaded.
                    if (response.Error?.Type == ErrorType.Concurrency)
                    {
                        await LoadAsync();
                        if (_loaded)
                            SetError("This table changed on another client. Its latest settings are now shown.");
                    }
                    return;
                }
                _confirmed = data;
                // A newer change that arrived during this save stays waiting and keeps Value; the
                // loop sends it next.
                if (ReferenceEquals(value, _pending))
                {
                    _pending = null;
                    Value = data;
                }
                _loaded = true;
                SetError(string.Empty);
            }
            catch
            {
                ForgetUnconfirmed();
                return;
            }
        }
        // A reload requested while saving runs only after the waiting changes are done, then
        // refreshes bound rows.
        if (_reloadPending && scope == _scope())
        {
            _loaded = false;
            await LoadAsync();
            await _refresh();
        }
    }

    private async Task RetryAsync()
    {
        if (_pending is not null)
        {
            // With a save already running, that loop will send the waiting value.
            if (!SaveCommand.IsRunning)
                await SaveCommand.ExecuteAsync(null);
        }
        else
        {
            await LoadAsync();
            await _refresh();
        }
    }

    // A restart begins from the server's state, never from what a failed save was trying.
    private void ForgetUnconfirmed()
    {
        _pending = null;
        _loaded = false;
        // Value falls back to the last confirmed state, so what the user sees matches the server.
        Value = _confirmed;
        SetError("The preference change could not be confirmed. Reconnect to load your saved preferences; nothing has been queued.");
    }

    private void SetError(string error)
    {
        Error = error;
        Changed?.Invoke(false);
    }
}
