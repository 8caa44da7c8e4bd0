/*
 * Fetches the release catalogue, lists the releases newest build first and selects the newest one.
 * It compares that build with the installed one to set UpdateAvailable and a status message.
 * MenuLabel follows UpdateAvailable through the generated change hook, and IsBusy stops
 * overlapping checks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyvaTia.Commands.CommandMessages;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Client.Core.Services.Releases;

namespace JobTracker.Client.Core.ViewModels.Releases;

public sealed partial class ReleaseUpdatesViewModel : ObservableObject
{
    private readonly ReleaseClient _releases;
    private readonly int _installedBuild;

    [ObservableProperty] private AppReleaseDto? _selected;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _message;
    [ObservableProperty] private bool _updateAvailable;

    public ReleaseUpdatesViewModel(ReleaseClient releases, int installedBuild)
    {
        _releases = releases;
        _installedBuild = installedBuild;
        Releases = new ObservableCollection<AppReleaseDto>();
        _message = string.Empty;
    }

    public ObservableCollection<AppReleaseDto> Releases { get; }

    public string MenuLabel => UpdateAvailable ? "Update available…" : "Updates and release notes…";

    public async Task CheckAsync(CancellationToken ct)
    {
        // A call made while a check is running returns at once instead of waiting for it.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var catalogue = await _releases.GetAsync(ct);
            // The list is cleared only after the fetch succeeds, so a failed check keeps the
            // previous list.
            Releases.Clear();
            foreach (var release in catalogue.Releases.OrderByDescending(r => r.Bundle.Build)) Releases.Add(release);
            Selected = Releases.FirstOrDefault();
            var newest = Selected?.Bundle.Build;
            // With an empty list newest is null and the lifted comparison gives false. With newest
            // 42 and installed 40 it is true, but only if a download base URL is set.
            UpdateAvailable = newest > _installedBuild && Selected?.DownloadBaseUrl is not null;
            // Unconfigured downloads take precedence over every other message, even when a newer
            // build exists.
            Message = !catalogue.DownloadsConfigured ? "Release downloads have not been configured yet."
                : UpdateAvailable ? "A new version is available."
                : Releases.Count == 0 ? "No releases have been published yet."
                : "You are up to date.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { Message = "Could not check for updates. Check your server connection and try again."; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// MenuLabel is computed, so it needs an explicit notification whenever UpdateAvailable
    /// changes.
    /// </summary>
    partial void OnUpdateAvailableChanged(bool value) => OnPropertyChanged(nameof(MenuLabel));
}
