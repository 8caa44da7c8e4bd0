/*
 * Remembers window placement per account, organization and window kind, and stores it through the
 * personal preferences service. Before a window is shown, PrepareAsync loads the saved placement
 * and applies it. Afterwards, the window's Registration records moves, resizes and state changes,
 * waits 500 ms after the last one and writes the placement back. Session and connection changes
 * are fanned out to every registration, which drops unsaved changes that belong to an old context.
 * Background work goes through Run into _pending so that WhenIdleAsync and DisposeAsync can wait
 * for it. Writes for the same organization and window kind are serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Enums.Accounts;

namespace JobTracker.Client.Avalonia.Services.Desktop;

/// <summary>Applies restored bounds and persists moves for remembered windows</summary>
public sealed partial class WindowLayoutService : ObservableObject, IAsyncDisposable
{
    private readonly IPersonalPreferencesClientService _preferences;
    private readonly OrganizationSessionStore _organizations;
    private readonly UserSessionStore _account;
    private readonly ConnectionAccessState _connection;
    /// <summary>
    /// One registration per window, matched by reference; a registration removes itself here when
    /// disposed.
    /// </summary>
    private readonly List<Registration> _windows = [];
    /// <summary>
    /// Tasks started by Run, each removed once it finishes.
    /// </summary>
    private readonly HashSet<Task> _pending = [];
    /// <summary>
    /// Gates are created lazily in SaveAsync and disposed in DisposeAsync, so the
    /// read-compare-write sequence for one key never interleaves.
    /// </summary>
    private readonly Dictionary<(Guid, DesktopWindowKind), SemaphoreSlim> _writes = [];
    /// <summary>
    /// Cancelled only when draining times out in DisposeAsync; its token is passed to every
    /// preferences request.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private string _error = string.Empty;
    private bool _disposed;

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public WindowLayoutService(
        IPersonalPreferencesClientService preferences,
        OrganizationSessionStore organizations,
        UserSessionStore account,
        ConnectionAccessState connection)
    {
        _preferences = preferences;
        _organizations = organizations;
        _account = account;
        _connection = connection;
        // Any property change on these sources re-evaluates every registration.
        organizations.PropertyChanged += OnContextChanged;
        account.PropertyChanged += OnContextChanged;
        connection.PropertyChanged += OnContextChanged;
    }

    public void Observe(Window window, DesktopWindowKind kind)
    {
        // Windows prepared through PrepareAsync are already registered, so the Observe call from
        // RememberedWindow on Opened is a no-op for them.
        if (_disposed || _windows.Any(item => ReferenceEquals(item.Window, window)))
        {
            return;
        }

        var entry = new Registration(this, window, kind);
        _windows.Add(entry);
        // Immediately clears any recorded change if the connection is currently not writable.
        entry.ContextChanged();
    }

    public async Task<bool> PrepareAsync(Window window, DesktopWindowKind kind, Window? owner)
    {
        if (_disposed)
        {
            return false;
        }

        // A visible or already tracked window has nothing to restore, so showing goes ahead.
        if (window.IsVisible || _windows.Any(item => ReferenceEquals(item.Window, window)))
        {
            return true;
        }

        var entry = new Registration(this, window, kind);
        _windows.Add(entry);
        await entry.PrepareAsync(owner);
        // owner?.IsVisible != false holds when there is no owner or the owner is still visible. A
        // closed registration, a disposed service or a changed scope makes CanOpen false, and the
        // window is then closed instead of shown.
        if (entry.CanOpen && owner?.IsVisible != false)
        {
            return true;
        }

        window.Close();
        entry.Dispose();
        return false;
    }

    public async Task WhenIdleAsync()
    {
        // Loops because finishing tasks can start new ones, as when a debounce task calls Flush,
        // which queues a save through Run.
        while (_pending.Count > 0)
        {
            await Task.WhenAll(_pending.ToArray());
        }
    }

    /// <summary>
    /// Organization becomes Guid.Empty when none is selected, which Current treats as not current.
    /// </summary>
    private (Guid Account, Guid Organization) Scope => (_account.AccountId,
        _organizations.Selected?.OrganizationId ?? Guid.Empty);

    /// <summary>
    /// A captured scope and generation stay valid only while the service is live, both ids are
    /// non-empty, the scope still equals the live one, the connection generation is unchanged and
    /// writing is allowed.
    /// </summary>
    private bool Current((Guid Account, Guid Organization) scope, long generation)
        => !_disposed
           && scope.Account != Guid.Empty
           && scope.Organization != Guid.Empty
           && scope == Scope
           && generation == _connection.Generation
           && _connection.CanWrite;

    private void OnContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Handling is marshalled onto the UI thread, because _windows and registration state are
        // touched from window events there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnContextChanged(sender, e));
            return;
        }

        if (_disposed)
        {
            return;
        }

        foreach (var item in _windows.ToArray())
        {
            item.ContextChanged();
        }
    }

    private void Run(Func<Task> work)
    {
        // The task is added to _pending before it is observed, so WhenIdleAsync sees it even if it
        // is still running.
        var task = work();
        _pending.Add(task);
        _ = ObserveAsync(task);
    }

    private async Task ObserveAsync(Task task)
    {
        try
        {
            await task;
        }
        catch
        {
            // Faults in background work become this message and are not rethrown.
            Error = "Window layout could not be confirmed. Nothing has been queued.";
        }
        finally
        {
            _pending.Remove(task);
        }
    }

    private async Task SaveAsync((Guid Account, Guid Organization) scope, long generation,
        DesktopWindowKind kind, WindowPlacementDto placement)
    {
        if (!Current(scope, generation) || !placement.IsValid())
        {
            return;
        }

        try
        {
            using var request = _connection.BeginRequest(true, _lifetime.Token);
            // The gate for this organization and kind is created on first use.
            var mutex = _writes.GetValueOrDefault((scope.Organization, kind)) ?? (_writes[(scope.Organization, kind)] = new(1, 1));
            // The wait sits outside the inner try, so a cancelled wait skips Release and goes
            // straight to the outer catch.
            await mutex.WaitAsync(request.Token);
            try
            {
                // Current is checked again after each await, because the scope or connection can
                // change while this method is suspended.
                if (!Current(scope, generation))
                {
                    return;
                }

                var current = await _preferences.GetAsync(new() { OrganizationId = scope.Organization }, request.Token);
                if (!Current(scope, generation))
                {
                    return;
                }

                if (current is not { Success: true, Data: not null })
                {
                    NotSaved();
                    return;
                }

                // WindowPlacementDto is compared by value, so an unchanged placement causes no
                // write.
                if (current.Data.WindowLayouts.GetValueOrDefault(kind) == placement)
                {
                    return;
                }

                // The placement just read is sent as ExpectedPlacement together with the new one.
                var response = await _preferences.SaveWindowAsync(new()
                {
                    OrganizationId = scope.Organization,
                    Window = kind,
                    Placement = placement,
                    ExpectedPlacement = current.Data.WindowLayouts.GetValueOrDefault(kind)
                }, request.Token);
                if (Current(scope, generation))
                {
                    // Success clears the message and failure sets it, but only while the snapshot
                    // is still current.
                    Error = response is { Success: true } ? "" : "Window layout was not saved. Move or resize again to try again.";
                }
            }
            finally
            {
                mutex.Release();
            }
        }
        catch
        {
            // Failures after the context has moved on are dropped silently.
            if (Current(scope, generation))
            {
                NotSaved();
            }
        }
    }

    private void NotSaved()
    {
        Error = "Window layout could not be confirmed. Nothing has been queued.";
    }

    public async ValueTask DisposeAsync()
    {
        _organizations.PropertyChanged -= OnContextChanged;
        _account.PropertyChanged -= OnContextChanged;
        _connection.PropertyChanged -= OnContextChanged;
        // Registration.Dispose removes entries from _windows, hence the copy.
        foreach (var window in _windows.ToArray())
        {
            window.Dispose();
        }

        try
        {
            try
            {
                // Pending saves get three seconds to finish; after a timeout the lifetime token is
                // cancelled so that requests abort, and the remaining work is awaited.
                await WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (TimeoutException)
            {
                _lifetime.Cancel();
                await WhenIdleAsync();
            }
        }
        finally
        {
            // _disposed is set only after draining, so saves already in flight still pass Current
            // during the wait.
            _disposed = true;
            _lifetime.Dispose();
            foreach (var gate in _writes.Values)
            {
                gate.Dispose();
            }
        }
    }

    private sealed partial class Registration : IDisposable
    {
        private readonly WindowLayoutService _owner;
        private readonly DesktopWindowKind _kind;
        /// <summary>
        /// Token source for the pending debounce; it is replaced on each Schedule.
        /// </summary>
        private CancellationTokenSource? _delay;
        private readonly Size _minimum;
        /// <summary>
        /// Scope and connection generation this window belongs to; saves are tied to these values,
        /// not the live ones.
        /// </summary>
        private (Guid Account, Guid Organization) _scope;
        private long _generation;
        /// <summary>
        /// Last valid placement captured while the window was in the Normal state; it survives
        /// maximizing, so the normal size is not lost.
        /// </summary>
        private WindowPlacementDto? _normal;
        /// <summary>
        /// While true, moves and resizes are not treated as changes to save.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Schedule does nothing until loading ends, so moves made while the saved layout is
        /// applied are not written back.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set when a change still needs saving; Flush writes only when it is set.
        /// </summary>
        private bool _dirty;
        private bool _closed;
        private bool _opened;
        /// <summary>
        /// Last Normal or Maximized state; Minimized and FullScreen are never stored here.
        /// </summary>
        private WindowState _state;
        public Window Window { get; }
        public bool CanOpen => !_closed && !_owner._disposed && _scope == _owner.Scope;

        public Registration(WindowLayoutService owner, Window window, DesktopWindowKind kind)
        {
            _owner = owner;
            Window = window;
            _kind = kind;
            _minimum = new(window.MinWidth, window.MinHeight);
            _scope = owner.Scope;
            _generation = owner._connection.Generation;
            // An already visible window gets no preparation, so it counts as both opened and
            // loaded from the start.
            _opened = window.IsVisible;
            _loaded = _opened;
            _state = window.WindowState;
            CaptureNormal();
            window.PositionChanged += OnPosition;
            window.Resized += OnResize;
            window.PropertyChanged += OnProperty;
            window.Closing += OnClosing;
            window.Closed += OnClosed;
            window.Screens.Changed += OnScreensChanged;
            window.Opened += OnOpened;
        }

        public void ContextChanged()
        {
            if (_closed)
            {
                return;
            }

            var scope = _owner.Scope;
            if (_scope != scope)
            {
                CancelDelay();
                _dirty = false;
                // Other window kinds keep their old scope, so Current fails for them and they stop
                // saving. Workspace windows adopt the new scope and drop their placement from the
                // old one.
                if (_kind is not DesktopWindowKind.Workspace)
                {
                    return;
                }
                _scope = scope;
                _normal = null;
            }

            // A new connection generation or lost write access discards the pending change; the
            // new generation is adopted so that later changes save again.
            if (_generation != _owner._connection.Generation || !_owner._connection.CanWrite)
            {
                CancelDelay();
                _dirty = false;
                _generation = _owner._connection.Generation;
            }
        }

        public async Task PrepareAsync(Window? owner)
        {
            // Snapshots detect a context change that happens during the await.
            var scope = _scope;
            var generation = _generation;
            try
            {
                if (!_owner.Current(scope, generation))
                {
                    return;
                }

                using var request = _owner._connection.BeginRequest(false, _owner._lifetime.Token);
                var current = await _owner._preferences.GetAsync(new() { OrganizationId = scope.Organization }, request.Token);
                // If the window closed, the scope moved or the connection changed during loading,
                // nothing is applied.
                if (_closed || scope != _scope || !_owner.Current(scope, generation))
                {
                    return;
                }

                if (current is { Success: true, Data: not null } && current.Data.WindowLayouts.TryGetValue(_kind, out var placement)
                    && placement.IsValid())
                {
                    // The startup location is set to Manual so that the applied position is used.
                    Window.WindowStartupLocation = WindowStartupLocation.Manual;
                    Apply(placement, owner);
                }

                // A successful response with no layout for this kind leaves the default placement
                // with no message; only a failed response reports an error.
                if (current is not { Success: true })
                {
                    _owner.Error = "Saved window layout could not be loaded.";
                }
            }
            catch
            {
                if (_owner.Current(scope, generation))
                {
                    _owner.Error = "Saved window layout could not be loaded.";
                }
            }
            finally
            {
                // Loading counts as finished even after a failure or an early return, so later
                // changes can still be saved.
                _loaded = true;
            }
        }

        private void OnOpened(object? sender, System.EventArgs e)
        {
            _opened = true;
            // Any change recorded before the window opened is discarded, and the opened geometry
            // becomes the baseline.
            _dirty = false;
            CaptureNormal();
        }

        /// <summary>
        /// Decoration size is the frame minus the client area, clamped at zero; for example, a
        /// frame of 1016x839 around a client area of 1000x800 gives 16x39. If FrameSize is unknown,
        /// the result is 0x0.
        /// </summary>
        private Size Frame => new(Math.Max(0, (Window.FrameSize?.Width ?? Window.ClientSize.Width) - Window.ClientSize.Width),
            Math.Max(0, (Window.FrameSize?.Height ?? Window.ClientSize.Height) - Window.ClientSize.Height));

        private void CaptureNormal()
        {
            // Only a Normal window on a known screen is captured, so maximized bounds never
            // overwrite the normal placement.
            if (Window.WindowState != WindowState.Normal || Window.Screens.ScreenFromWindow(Window) is not { } screen)
            {
                return;
            }

            var current = WindowPlacementGeometry.Capture(Window.ClientSize, Window.Position, screen, Frame);
            if (current.IsValid())
            {
                _normal = current;
            }
        }

        private void OnPosition(object? sender, PixelPointEventArgs e) => Changed();

        private void OnResize(object? sender, WindowResizedEventArgs e)
        {
            // Only user resizes recapture immediately; Unspecified resizes also schedule a save,
            // but capturing waits for the debounce.
            if (!_applying && e.Reason == WindowResizeReason.User)
            {
                CaptureNormal();
            }

            if (e.Reason is WindowResizeReason.User or WindowResizeReason.Unspecified)
            {
                Changed();
            }
        }

        private void OnProperty(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Minimized and FullScreen are skipped, so _state keeps the last Normal or Maximized
            // value.
            if (e.Property != Window.WindowStateProperty ||
                Window.WindowState is WindowState.Minimized or WindowState.FullScreen)
            {
                return;
            }

            _state = Window.WindowState;
            Changed();
        }

        private void Changed()
        {
            if (_applying || _closed || !_opened || !_owner.Current(_scope, _generation) ||
                Window.WindowState is WindowState.FullScreen or WindowState.Minimized)
            {
                return;
            }

            _dirty = true;
            Schedule();
        }

        private void Schedule()
        {
            // Each change restarts the 500 ms wait; dragging with a move every 100 ms for two
            // seconds yields one save about 500 ms after the last move.
            CancelDelay();
            if (!_loaded)
            {
                return;
            }

            var delay = _delay = new CancellationTokenSource();
            _owner.Run(async () =>
            {
                try
                {
                    await Task.Delay(500, delay.Token);
                    CaptureNormal();
                    Flush();
                }
                catch (OperationCanceledException) when (delay.IsCancellationRequested)
                {
                    return;
                }
                finally
                {
                    // _delay is cleared only if it is still this one, because a newer Schedule may
                    // have replaced it.
                    if (ReferenceEquals(_delay, delay))
                    {
                        _delay = null;
                    }

                    delay.Dispose();
                }
            });
        }

        private void CancelDelay()
        {
            var delay = _delay;
            _delay = null;
            delay?.Cancel();
        }

        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // Closing captures and flushes at once rather than waiting for the debounce; the save
            // goes through Run, so DisposeAsync waits for it.
            CaptureNormal();
            Flush();
        }

        private void Flush()
        {
            CancelDelay();
            if (!_dirty || _normal is null)
            {
                return;
            }

            _dirty = false;
            // The normal bounds are combined with the maximized flag, so a window restored as
            // maximized still knows its normal size.
            var candidate = _normal with { IsMaximized = _state == WindowState.Maximized };
            _owner.Run(() => _owner.SaveAsync(_scope, _generation, _kind, candidate));
        }

        private void OnScreensChanged(object? sender, System.EventArgs e)
        {
            // After a screen change, the pending change is dropped and the last normal placement
            // is applied again. A window that was minimized beforehand is minimized again after
            // Apply.
            CancelDelay();
            _dirty = false;
            var minimized = Window.WindowState == WindowState.Minimized;
            if (_normal is { } placement)
            {
                Apply(placement with { IsMaximized = _state == WindowState.Maximized }, null);
            }

            if (minimized)
            {
                Window.WindowState = WindowState.Minimized;
            }
        }

        private void OnClosed(object? sender, System.EventArgs e) => Dispose();

        public void Dispose()
        {
            // Both Closed and service disposal call this method, so a second call returns early.
            if (_closed)
            {
                return;
            }

            _closed = true;
            CancelDelay();
            Window.PositionChanged -= OnPosition;
            Window.Resized -= OnResize;
            Window.PropertyChanged -= OnProperty;
            Window.Closing -= OnClosing;
            Window.Closed -= OnClosed;
            Window.Screens.Changed -= OnScreensChanged;
            Window.Opened -= OnOpened;
            _owner._windows.Remove(this);
        }
    }
}
