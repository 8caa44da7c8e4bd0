/*
 * Drives an administrator screen for desktop app releases. It loads the release list from the
 * server, opens one release into editable fields, imports a package manifest into the bundle, and
 * sends save or publish requests carrying the revision it last read. `_saved` holds the server
 * copy, and every change to `Bundle`, `Title` or `Notes` compares the fields against it to set
 * `IsDirty`. `CanSave` and `CanPublish` are raised again through `NotifyActions` whenever busy
 * state, remote changes, download setup, session or access change. `Dispose` detaches the handlers
 * added to the session and access stores.
 */
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Administration.Releases;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Validation;

namespace JobTracker.Client.Core.ViewModels.Releases;

public sealed partial class ReleaseAdminViewModel : ObservableObject, IDisposable
{
    private readonly IConnectionService _connection;
    private readonly UserSessionStore _user;
    private readonly ConnectionAccessState _access;
    /// <summary>
    /// Server copy of the open release, or null for a new one. Its `Revision` is sent as the
    /// expected revision, and its fields are the baseline for `IsDirty`.
    /// </summary>
    private AppReleaseDto? _saved;
    /// <summary>
    /// True only while `Open` fills the fields. This makes `OnPropertyChanged` skip the dirty check
    /// and `SelectRelease` ignore the selection events that `Open` itself raises.
    /// </summary>
    private bool _loading;

    public System.Collections.ObjectModel.ObservableCollection<AppReleaseDto> Releases { get; } = [];

    [ObservableProperty] private AppReleaseDto? _selected;
    [ObservableProperty] private ReleaseBundleDto _bundle = new();
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _hasRemoteChanges;
    [ObservableProperty] private bool _downloadsConfigured;
    [ObservableProperty] private string _message = string.Empty;

    public ReleaseAdminViewModel(IConnectionService connection, UserSessionStore user, ConnectionAccessState access)
    {
        _connection = connection;
        _user = user;
        _access = access;
        user.PropertyChanged += OnAccessChanged;
        access.PropertyChanged += OnAccessChanged;
    }

    /// <summary>
    /// Once a saved copy exists, the build can no longer change, and `ImportManifest` rejects a
    /// manifest with another build.
    /// </summary>
    public bool IdentityLocked => _saved is not null;
    /// <summary>A published release keeps its package; a draft may take the same build again.</summary>
    public bool PackageLocked => IsPublished;
    public int Build => Bundle.Build;
    public IReadOnlyList<ReleasePackageDto> Packages => Bundle.Packages;
    public bool IsPublished => _saved?.IsPublished == true;
    public bool HasPackage => ReleaseRules.IsValid(Bundle);
    public string PackageSummary => !HasPackage
        ? "Choose a desktop release manifest from the toolkit"
        : $"v{Bundle.Version} · Build {Build} · Windows and Linux";

    public string SaveLabel => _saved?.PublishedUtc is null ? "Save draft" : "Save changes";

    /// <summary>
    /// Saving needs an administrator session, write access, no running request, no unresolved
    /// remote change, a valid bundle, and a non-blank title and notes.
    /// </summary>
    public bool CanSave => _user.IsAdministrator && _access.CanWrite && !IsBusy && !HasRemoteChanges
        && HasPackage && !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(Notes);

    public bool CanPublish => CanSave && DownloadsConfigured;

    public async Task LoadAsync(CancellationToken ct)
    {
        // A second load while a request is running is dropped, not queued.
        if (IsBusy) return;
        // The account is captured before the await so that a reply arriving after a sign-out or
        // account switch is discarded instead of shown.
        var accountId = _user.AccountId;
        IsBusy = true;
        try
        {
            var response = await _connection.SendRequestAsync(new GetAppReleasesRequest(), cancellationToken: ct);
            if (accountId != _user.AccountId || !_user.IsAdministrator)
            {
                Releases.Clear();
                Message = "Platform administrator access is required.";
                return;
            }
            if (!response.Success || response.Data is null)
            {
                Message = response.Error?.Message ?? "Releases could not be loaded.";
                return;
            }
            // The selection is cleared before the list is rebuilt so it never points at a removed
            // item.
            Selected = null;
            Releases.Clear();
            foreach (var release in response.Data.Releases) Releases.Add(release);
            DownloadsConfigured = response.Data.DownloadsConfigured;

            if (_saved is not null)
            {
                // Matching uses the build number because a saved release's build is locked.
                var match = Releases.FirstOrDefault(r => r.Bundle.Build == _saved.Bundle.Build);
                if (match is not null)
                {
                    // Unsaved edits are kept and only the selection moves. A different revision
                    // means the server copy changed, which blocks `CanSave` until a reload.
                    if (IsDirty)
                    {
                        Selected = match;
                        if (match.Revision != _saved.Revision) HasRemoteChanges = true;
                    }
                    else
                    {
                        // `Open` clears `Message`, so the current text, such as "Draft saved."
                        // from `SaveAsync`, is put back afterwards.
                        var message = Message;
                        Open(match);
                        Message = message;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { Message = "Releases could not be loaded. Check the connection."; }
        finally { IsBusy = false; NotifyActions(); }
    }

    public void Open(AppReleaseDto? release)
    {
        // The guard is raised before any field is set, and `IsDirty` is reset explicitly below,
        // because the guard suppresses the usual recomputation.
        _loading = true;
        _saved = release;
        Selected = release;
        Bundle = release?.Bundle ?? new ReleaseBundleDto();
        Title = release?.Title ?? string.Empty;
        Notes = release?.Notes ?? string.Empty;
        HasRemoteChanges = IsDirty = false;
        Message = string.Empty;
        _loading = false;
        // These values depend on `_saved`, a plain field, so their change notices are raised by
        // hand.
        OnPropertyChanged(nameof(PackageLocked));
        OnPropertyChanged(nameof(IdentityLocked));
        OnPropertyChanged(nameof(IsPublished));
        OnPropertyChanged(nameof(SaveLabel));
        NotifyPackage();
    }

    public void SelectRelease(AppReleaseDto? release)
    {
        // List clicks cannot discard unsaved edits, and a null selection leaves the open release
        // in place.
        if (_loading || IsBusy || IsDirty || release is null) return;
        Open(release);
    }

    public bool ImportManifest(DesktopReleaseManifestDto? manifest)
    {
        // Returns false with no message when the package is locked or a request is running.
        if (PackageLocked || IsBusy) return false;
        if (manifest is null || manifest.SchemaVersion != DesktopReleaseManifestDto.CurrentSchemaVersion || !ReleaseRules.IsValid(manifest.Bundle))
        {
            Message = "Choose a complete desktop release manifest from the JobTracker toolkit.";
            return false;
        }
        // For example, with saved build 120 open, importing a manifest for build 121 is refused.
        if (IdentityLocked && manifest.Bundle.Build != Build)
        {
            Message = "Choose New release for a different build.";
            return false;
        }
        // The title follows the version only if it is blank or still the default for the old
        // bundle. For example, "JobTracker v1.2" becomes "JobTracker v1.3", but a custom title
        // stays.
        var defaultTitle = string.IsNullOrWhiteSpace(Title) || Title == DefaultTitle(Bundle);
        // Packages are rebuilt in the order of `ReleasePlatforms.All`, one per platform, through
        // `PackageFor`.
        Bundle = manifest.Bundle with
        {
            Packages = ReleasePlatforms.All
                .Select(manifest.Bundle.PackageFor)
                .ToArray()
        };
        if (defaultTitle) Title = DefaultTitle(Bundle);
        Message = string.Empty;
        return true;
    }

    private static string DefaultTitle(ReleaseBundleDto bundle) => $"JobTracker v{bundle.Version}";

    public async Task SaveAsync(bool publish, CancellationToken ct)
    {
        if (!CanSave) return;
        if (publish && !DownloadsConfigured)
        {
            Message = "Set the server's Cloudflare download address before publishing. You can save this release as a draft.";
            return;
        }
        var accountId = _user.AccountId;
        IsBusy = true;
        try
        {
            // `ExpectedRevision` is the revision of `_saved`, or 0 when no saved copy exists.
            var response = await _connection.SendRequestAsync(new SaveAppReleaseAction
            {
                Bundle = Bundle,
                Title = Title,
                Notes = Notes,
                ExpectedRevision = _saved?.Revision ?? 0,
                IsPublished = publish,
            }, cancellationToken: ct);
            // If the session changed during the request, the result is dropped. The reload at the
            // end still runs unless edits are unsaved.
            if (accountId != _user.AccountId || !_user.IsAdministrator) return;
            if (response.Success && response.Data is { } saved)
            {
                Open(saved);
                // Saving without publishing a release that has a publish time reports it as
                // withdrawn. If it has no publish time, it reports a saved draft.
                Message = publish ? "Release published." : saved.PublishedUtc is null ? "Draft saved." : "Release withdrawn.";
            }
            else
            {
                // For these error types the outcome is uncertain, so further saves are blocked
                // until a reload. Other errors leave `HasRemoteChanges` false.
                HasRemoteChanges = response.Error?.Type is ErrorType.CyvaTiaException or ErrorType.NetworkException
                    or ErrorType.TimeoutException or ErrorType.PersistenceException;
                Message = response.Error?.Message
                    ?? "The server could not confirm the release. Load its saved state before trying again.";
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch
        {
            // Any other failure is treated as an uncertain outcome in the same way.
            HasRemoteChanges = true;
            Message = "Save could not be confirmed. Load the saved release before trying again.";
        }
        finally { IsBusy = false; NotifyActions(); }
        // This runs after the `finally` block, so `IsBusy` is already false; otherwise `LoadAsync`
        // would stop at its busy guard. A successful save went through `Open`, which cleared
        // `IsDirty`, so the list always reloads then.
        if (!IsDirty) await LoadAsync(ct);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only edits to `Bundle`, `Title` or `Notes` outside `Open` recompute dirtiness.
        if (_loading || e.PropertyName is not (nameof(Bundle) or nameof(Title) or nameof(Notes))) return;
        // With no saved copy, the baseline is an empty bundle and empty text, so a new release
        // with any title counts as dirty.
        IsDirty = !ReleaseRules.SameBundle(Bundle, _saved?.Bundle ?? new()) || Title != (_saved?.Title ?? string.Empty)
            || Notes != (_saved?.Notes ?? string.Empty);
        NotifyPackage();
    }

    /// <summary>
    /// These generated change hooks re-raise the action flags, which are computed from the changed
    /// values.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyActions();

    partial void OnHasRemoteChangesChanged(bool value) => NotifyActions();

    partial void OnDownloadsConfiguredChanged(bool value) => NotifyActions();

    private void NotifyPackage()
    {
        OnPropertyChanged(nameof(HasPackage));
        OnPropertyChanged(nameof(PackageSummary));
        OnPropertyChanged(nameof(Packages));
        OnPropertyChanged(nameof(Build));
        NotifyActions();
    }

    private void NotifyActions()
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanPublish));
    }

    /// <summary>
    /// Session or access changes can alter the administrator and write checks in `CanSave`.
    /// </summary>
    private void OnAccessChanged(object? sender, PropertyChangedEventArgs e) => NotifyActions();

    public void Dispose()
    {
        _user.PropertyChanged -= OnAccessChanged;
        _access.PropertyChanged -= OnAccessChanged;
        // Finalization is suppressed because release is complete once both handlers are removed.
        GC.SuppressFinalize(this);
    }
}
