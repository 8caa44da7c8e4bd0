/*
 * Runs the release administration window on top of a release view model. It reloads the release
 * list when the window opens, when the server reports a release workspace change, and when the
 * connection comes back. Button handlers ask for confirmation before discarding a dirty draft or
 * changing whether a release is published, then hand the work to the model. One cancellation
 * source ties every model call to the window's lifetime. Closing the window unhooks the server and
 * session handlers and then disposes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Releases;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Enums;
using System.Text.Json;

namespace JobTracker.Client.Avalonia.Windows.Releases;

public partial class ReleaseAdminWindow : DraftDocumentWindow, IDisposable
{
    private bool _disposed;
    /// <summary>
    /// Cancelled in Dispose, so loads and saves started from this window stop once it closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private ReleaseAdminViewModel Model => (ReleaseAdminViewModel)DataContext!;
    public ReleaseAdminWindow() => InitializeComponent();
    public ReleaseAdminWindow(
        ReleaseAdminViewModel model,
        UserSessionStore user,
        ServerEventsService events) : this()
    {
        DataContext = model;
        // These lambdas read the model each time they are called, so they report its current dirty
        // and busy state.
        HasUnsavedChanges = () => model.IsDirty;
        HasPendingOperation = () => model.IsBusy;
        // Captured once so OnSessionChanged can tell a switch to a different account apart from
        // other session property changes.
        var account = user.AccountId;
        Opened += async (_, _) => await model.LoadAsync(_lifetime.Token);
        // The event's own token is ignored in favour of the window's token. Any change kind other
        // than Releases returns a completed task and triggers no reload.
        Task Refresh(WorkspaceChangedEvent change, CancellationToken ct) =>
            change.Kind is WorkspaceChangeKind.Releases
                ? model.LoadAsync(_lifetime.Token)
                : Task.CompletedTask;
        Task Reconnect(bool recovering, CancellationToken ct) =>
            model.LoadAsync(_lifetime.Token);
        events.WorkspaceChanged += Refresh;
        events.ConnectionRestored += Reconnect;
        user.PropertyChanged += OnSessionChanged;
        // Without these removals, the event sources would keep references to this window and go on
        // calling its handlers after it closes.
        Closed += (_, _) =>
        {
            events.WorkspaceChanged -= Refresh;
            events.ConnectionRestored -= Reconnect;
            user.PropertyChanged -= OnSessionChanged;
            Dispose();
        };

        void OnSessionChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs args)
        {
            // The close is posted to the UI thread because PropertyChanged is not guaranteed to be
            // raised on it.
            if (user.AccountId != account || !user.IsAdministrator)
                Dispatcher.UIThread.Post(CloseWithoutPrompt);
        }
    }

    private void OnSelection(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ReleaseAdminViewModel model)
            model.SelectRelease(model.Selected);
    }

    private async void OnNew(object? sender, RoutedEventArgs e)
    {
        if (Model.IsDirty &&
            !await JobDraftConfirmation.ShowAsync(
                this,
                "Discard the unsaved release changes?"))
        {
            return;
        }

        Model.Open(null);
    }

    private async void OnLoadSaved(object? sender, RoutedEventArgs e)
    {
        if (Model.IsDirty &&
            !await JobDraftConfirmation.ShowAsync(
                this,
                "Discard this draft and load the saved release?"))
        {
            return;
        }

        // The build is read before reloading because LoadAsync may replace the model's state. If
        // no saved release matches it, Open receives null, the same call OnNew makes.
        var build = Model.Build;
        await Model.LoadAsync(_lifetime.Token);
        Model.Open(Model.Releases.FirstOrDefault(item => item.Bundle.Build == build));
    }

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Import release build manifest",
            FileTypeFilter = [
                new FilePickerFileType("Release manifest")
                {
                    Patterns = ["*.json"]
                }
            ]
        });

        // Cancelling the picker returns zero files, so nothing happens.
        if (files.Count != 1)
            return;
        try
        {
            await using var source = await files[0].OpenReadAsync();
            // Files over 65,536 bytes are rejected before parsing. The throw lands in the catch
            // below and shows the same message as a malformed file.
            if (source.Length > 64 * 1024)
                throw new InvalidDataException();
            using var document = await JsonDocument.ParseAsync(
                source,
                cancellationToken: _lifetime.Token);
            // Web defaults match camelCase JSON property names case-insensitively.
            Model.ImportManifest(document.RootElement.Deserialize<DesktopReleaseManifestDto>(
                new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        catch
        {
            Model.Message =
                "Choose a complete desktop release manifest from the JobTracker toolkit.";
        }
    }

    /// <summary>
    /// Keeps the current published state; only Publish and Withdraw change it.
    /// </summary>
    private async void OnSave(object? sender, RoutedEventArgs e) =>
        await Model.SaveAsync(Model.IsPublished, _lifetime.Token);

    private async void OnPublish(object? sender, RoutedEventArgs e)
    {
        if (await ConfirmationDialog.ShowAsync(
            this,
            "Publish release",
            "Publish this release for Windows and Linux? Upload and verify the desktop release in the toolkit first.",
            "Publish release",
            "Cancel"))
        {
            await Model.SaveAsync(true, _lifetime.Token);
        }
    }

    private async void OnWithdraw(object? sender, RoutedEventArgs e)
    {
        if (await ConfirmationDialog.ShowAsync(
            this,
            "Withdraw release",
            "Stop offering this release? Existing installations and the release history will remain.",
            "Withdraw release",
            "Cancel"))
        {
            await Model.SaveAsync(false, _lifetime.Token);
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    public void Dispose()
    {
        // Makes repeated calls harmless, since the Closed handler calls Dispose and other callers
        // may as well.
        if (_disposed)
            return;
        _disposed = true;
        // Cancelling before disposing lets pending operations observe the cancellation rather than
        // hit a disposed source.
        _lifetime.Cancel();
        _lifetime.Dispose();
        (DataContext as ReleaseAdminViewModel)?.Dispose();
        GC.SuppressFinalize(this);
    }
}
