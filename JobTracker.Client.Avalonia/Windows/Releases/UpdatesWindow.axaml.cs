/*
 * Lets the user check for newer desktop releases, download the selected one into a per-window
 * folder, and hand it off: on Windows the installer is opened, on Linux it is saved through a file
 * picker. The check, download and install handlers each set _operationRunning around their awaits,
 * and download and install also set the model's IsBusy. Download and install each re-read the
 * published release list before acting. Closing the window cancels the shared token, but if a
 * handler is still awaiting, Dispose defers and that handler's finally block calls Dispose again
 * to finish.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.Services.Releases;
using JobTracker.Client.Core.ViewModels.Releases;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Validation;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Windows.Releases;

public partial class UpdatesWindow : Window, IDisposable
{
    /// <summary>
    /// Cancelled by Dispose; network, hashing and copy calls observe it so closing the window stops
    /// them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private ReleaseClient _client = null!;
    /// <summary>
    /// A 32-hex-digit Guid ("N" format) makes the folder unique to this window instance.
    /// </summary>
    private string _directory = null!;
    /// <summary>
    /// Path of the last fully downloaded file; together with _downloaded it gates the install step.
    /// </summary>
    private string? _installer;
    private AppReleaseDto? _downloaded;
    /// <summary>
    /// Once setup has been started, Cleanup leaves the folder in place so the running installer's
    /// file is not deleted.
    /// </summary>
    private bool _launched;
    private bool _disposed;
    private bool _closed;
    private bool _operationRunning;

    public UpdatesWindow() => InitializeComponent();

    public UpdatesWindow(
        ReleaseUpdatesViewModel model,
        ReleaseClient client,
        AvaloniaApplicationPaths paths)
        : this()
    {
        DataContext = model;
        _client = client;
        InstalledText.Text = $"JobTracker v{DesktopBuild.Version}";
        InstalledBuildText.Text = $"Installed · Build {DesktopBuild.Build}";
        _directory = Path.Combine(paths.LocalDataDirectory,
            "Updates", Guid.NewGuid().ToString("N"));
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing stops the model's later changes from touching this window's controls.
        Closed += (_, _) =>
        {
            model.PropertyChanged -= OnModelChanged;
            Dispose();
        };
        UpdateActions();
    }

    private ReleaseUpdatesViewModel Model => (ReleaseUpdatesViewModel)DataContext!;

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) =>
        UpdateActions();

    private void UpdateActions()
    {
        // Enabled only on Windows or Linux, for a release with a download URL and a strictly newer
        // build; for example, installed build 120 with 120 selected stays disabled.
        DownloadButton.IsEnabled = (OperatingSystem.IsWindows() ||
                                    OperatingSystem.IsLinux()) &&
                                   Model.Selected?.DownloadBaseUrl is not null &&
                                   Model.Selected.Bundle.Build >
                                       DesktopBuild.Build;
        // Selecting a different release hides the button without discarding the file; reselecting
        // the downloaded bundle shows it again.
        InstallButton.IsVisible = _installer is not null &&
                                  ReleaseRules.SameBundle(_downloaded?.Bundle, Model.Selected?.Bundle);
        InstallButton.Content = OperatingSystem.IsLinux()
            ? "Save update…"
            : "Open installer";
    }

    /// <summary>
    /// IsBusy is only read here, not set; the flag still makes Dispose defer until the check
    /// returns.
    /// </summary>
    private async void OnCheck(object? sender, RoutedEventArgs e)
    {
        if (Model.IsBusy)
        {
            return;
        }
        _operationRunning = true;
        try
        {
            await Model.CheckAsync(_lifetime.Token);
        }
        finally
        {
            _operationRunning = false;
            if (_closed)
            {
                Dispose();
            }
        }
    }

    /// <summary>
    /// True only if some current release has the same bundle, the identical download base URL and
    /// is published, so a withdrawn or moved release is refused.
    /// </summary>
    private async Task<bool> StillPublishedAsync(
        AppReleaseDto release)
    {
        var releases = await _client.GetAsync(_lifetime.Token);
        return releases.Releases.Any(current =>
            ReleaseRules.SameBundle(current.Bundle, release.Bundle) &&
            current.DownloadBaseUrl == release.DownloadBaseUrl &&
            current.IsPublished);
    }

    private async void OnDownload(object? sender, RoutedEventArgs e)
    {
        var release = Model.Selected;
        // Repeats the enablement rules from UpdateActions in case the handler fires while the
        // button is stale.
        if (Model.IsBusy || release is null || !DownloadButton.IsEnabled)
        {
            return;
        }
        Model.IsBusy = _operationRunning = true;
        try
        {
            // Thrown only to reach the generic catch and its message.
            if (!await StillPublishedAsync(release))
                throw new InvalidDataException();
            Directory.CreateDirectory(_directory);
            var file = Path.Combine(_directory,
                release.Bundle.PackageFor(
                    _client.Platform).FileName);
            // Cleared before the file is overwritten so a partial download is never offered for
            // install.
            _installer = null;
            Model.Message = "Downloading update…";
            // FileMode.Create truncates any earlier file of the same name; 64 KiB buffer with
            // asynchronous I/O.
            await using (var stream = new FileStream(
                file, FileMode.Create, FileAccess.Write,
                FileShare.None, 64 * 1024, true))
            {
                await _client.DownloadAsync(release, stream,
                    new Progress<double>(percent =>
                    {
                        // Progress can be reported after the window has closed; the message is
                        // left alone then.
                        if (!_closed)
                        {
                            Model.Message =
                                $"Downloading update… {percent:0}%";
                        }
                    }), _lifetime.Token);
            }
            // Set only after the stream has been disposed, so the file is complete on disk.
            _installer = file;
            _downloaded = release;
            Model.Message = OperatingSystem.IsLinux()
                ? "Download verified. Save the update, then close JobTracker before installing it."
                : "Installer verified and ready. Setup will ask you to close JobTracker normally.";
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            Model.Message =
                "The update could not be verified. Check for updates and download it again.";
        }
        finally
        {
            Model.IsBusy = _operationRunning = false;
            UpdateActions();
            // Failed or cancelled downloads are deleted; a successful one is kept until Dispose.
            if (_installer is null || _lifetime.IsCancellationRequested)
            {
                Cleanup();
            }
            // A close during the await left Dispose unfinished; it completes here.
            if (_closed)
            {
                Dispose();
            }
        }
    }

    private async void OnInstall(object? sender, RoutedEventArgs e)
    {
        if (Model.IsBusy || _installer is null || _downloaded is null)
        {
            return;
        }
        Model.IsBusy = _operationRunning = true;
        try
        {
            if (!await StillPublishedAsync(_downloaded))
                throw new InvalidDataException();
            var package = _downloaded.Bundle.PackageFor(
                _client.Platform);
            await using var stream = new FileStream(
                _installer, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            // Size is compared first, so a wrong length skips hashing; the hash must equal
            // package.Sha256 as lowercase hex.
            if (stream.Length != package.Size ||
                Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(
                        stream, _lifetime.Token)) !=
                package.Sha256)
            {
                throw new InvalidDataException();
            }
            // Last cancellation check before saving a file or starting a process.
            _lifetime.Token.ThrowIfCancellationRequested();
            if (OperatingSystem.IsLinux())
            {
                var target = await StorageProvider.SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = "Save JobTracker update",
                        SuggestedFileName = package.FileName
                    });
                // Null means the picker was dismissed; the finally block still clears IsBusy.
                if (target is null)
                {
                    return;
                }
                // Hashing read the stream to its end, so it is rewound before copying.
                stream.Position = 0;
                await using (var output = await target.OpenWriteAsync())
                {
                    // Truncates an existing target that is longer than the update.
                    output.SetLength(0);
                    await stream.CopyToAsync(output,
                        _lifetime.Token);
                }
                // Only an AppImage gets execute permission (user read, write and execute), and
                // only when the picked file has a local path.
                if (package.Platform == ReleasePlatforms.LinuxAppImage &&
                    target.TryGetLocalPath() is { } savedPath)
                {
                    File.SetUnixFileMode(savedPath,
                        UnixFileMode.UserRead |
                        UnixFileMode.UserWrite |
                        UnixFileMode.UserExecute);
                }
                Model.Message = package.Platform == ReleasePlatforms.LinuxAppImage
                    ? "Update saved. Close JobTracker, then run the new AppImage."
                    : "Update saved. Close JobTracker, then open the .deb file with your software installer.";
                return;
            }
            // Shell execute opens the installer through the operating system's file association.
            Process.Start(new ProcessStartInfo
            {
                FileName = _installer,
                UseShellExecute = true
            });
            _launched = true;
            Model.Message =
                "Setup is open. Save your work and close JobTracker to continue installing.";
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            Model.Message = OperatingSystem.IsLinux()
                ? "The update could not be saved. Check for updates and try saving it again."
                : "Setup could not be opened. Check for updates and download the installer again.";
        }
        finally
        {
            // On failure the downloaded file is kept, so the user can retry without downloading
            // again.
            Model.IsBusy = _operationRunning = false;
            if (_closed)
            {
                Dispose();
            }
        }
    }

    private void Cleanup()
    {
        // _directory is null when the parameterless constructor was used.
        if (_launched || _directory is null ||
            !Directory.Exists(_directory))
        {
            return;
        }
        try
        {
            // Only top-level files are removed; if the folder cannot be deleted, the IOException
            // is swallowed and it remains.
            foreach (var file in Directory.GetFiles(_directory))
                File.Delete(file);
            Directory.Delete(_directory);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// May run twice: a call during an operation only cancels and returns without setting
    /// _disposed, and the handler's finally call completes it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _closed = true;
        // Cancelling before the flag check lets a running operation unwind promptly.
        _lifetime.Cancel();
        if (_operationRunning)
        {
            return;
        }
        _disposed = true;
        Cleanup();
        _lifetime.Dispose();
        GC.SuppressFinalize(this);
    }
}
