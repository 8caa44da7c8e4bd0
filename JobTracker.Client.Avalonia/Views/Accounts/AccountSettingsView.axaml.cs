/*
 * Code-behind for the account settings screen that connects its view model, the image upload and
 * reset service, the thumbnail cache and the image picker to the view's controls. On first
 * attachment to the visual tree it initializes the view model and then shows the profile
 * thumbnail. The choose and remove image handlers share the image editor's IsBusy flag, so only
 * one image operation runs at a time. Size changes switch the profile and security grids between
 * stacked and side-by-side layouts. The preference members pass straight through to the
 * PersonalPreferences control.
 */
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Models.Accounts;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.ViewModels.Accounts;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;

namespace JobTracker.Client.Avalonia.Views.Accounts;

public sealed partial class AccountSettingsView : UserControl
{
    /// <summary>
    /// Width at or above which sections sit side by side: 940 is wide, 939.5 is stacked.
    /// </summary>
    private const double WideLayoutBreakpoint = 940;
    /// <summary>
    /// These four stay null when the parameterless constructor is used, and every handler then
    /// returns without doing anything.
    /// </summary>
    private readonly AccountSettingsViewModel? _viewModel;
    private readonly IAccountImageClientService? _images;
    private readonly AvaloniaAccountImageCache? _imageCache;
    private readonly AvaloniaImagePicker? _imagePicker;
    /// <summary>
    /// Set before any await, so a second attachment during initialization does not start another
    /// run.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Last layout applied, so the grids are only rebuilt when the width crosses the breakpoint.
    /// </summary>
    private bool _usesWideLayout;

    public bool HasPendingPreferences => PersonalPreferences.IsBusy;

    public void ConfigurePreferences(PersonalPreferencesViewModel preferences) =>
        PersonalPreferences.Configure(preferences);

    public Task RefreshPreferencesAsync() => PersonalPreferences.RefreshAsync();

    public Task InvalidatePreferencesAsync(Guid organizationId) =>
        PersonalPreferences.InvalidateAsync(organizationId);

    public void ClosePreferences() => PersonalPreferences.Close();

    public AccountSettingsView() => InitializeComponent();

    public AccountSettingsView(
        AccountSettingsViewModel viewModel,
        IAccountImageClientService images,
        AvaloniaAccountImageCache imageCache,
        AvaloniaImagePicker imagePicker)
        : this()
    {
        _viewModel = viewModel;
        _images = images;
        _imageCache = imageCache;
        _imagePicker = imagePicker;
        DataContext = viewModel;
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    /// <summary>
    /// Runs once per view. Cancellation is swallowed, while any other exception escapes this async
    /// void handler.
    /// </summary>
    private async void OnAttachedToVisualTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (_initialized || _viewModel is null)
        {
            return;
        }

        _initialized = true;
        // Marking the editor busy makes the choose and remove handlers ignore clicks until
        // initialization finishes.
        AccountImageEditor.IsBusy = true;

        try
        {
            await _viewModel.InitializeAsync();
            await LoadProfileImageAsync();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            AccountImageEditor.IsBusy = false;
        }
    }

    private void OnSettingsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var wideLayout = e.NewSize.Width >= WideLayoutBreakpoint;

        if (_usesWideLayout == wideLayout)
        {
            return;
        }

        _usesWideLayout = wideLayout;

        // Wide layout uses two star columns with a 32 gap, with the second section in column 2.
        // Narrow layout uses one column with rows Auto,24,Auto, moving that section to row 2.
        ProfileLayout.ColumnDefinitions = new ColumnDefinitions(wideLayout ? "*,32,*" : "*");
        SecurityLayout.ColumnDefinitions = new ColumnDefinitions(wideLayout ? "*,32,*" : "*");
        ProfileLayout.RowDefinitions = new RowDefinitions(wideLayout ? "Auto" : "Auto,24,Auto");
        SecurityLayout.RowDefinitions = new RowDefinitions(wideLayout ? "Auto" : "Auto,24,Auto");

        Grid.SetRow(AccountSection, wideLayout ? 0 : 2);
        Grid.SetColumn(AccountSection, wideLayout ? 2 : 0);
        Grid.SetRow(DevicesSection, wideLayout ? 0 : 2);
        Grid.SetColumn(DevicesSection, wideLayout ? 2 : 0);
    }

    private async void OnChooseImageClicked(object? sender, RoutedEventArgs e)
    {
        if (AccountImageEditor.IsBusy || _viewModel is null || _images is null || _imagePicker is null)
        {
            return;
        }

        AccountImageEditor.IsBusy = true;
        // Clears messages left over from the previous attempt.
        _viewModel.ProfileErrorMessage = string.Empty;
        _viewModel.ProfileStatusMessage = string.Empty;

        try
        {
            var result = await _imagePicker.ChooseAsync(this, "Choose a profile image");

            // No selection and an empty error message ends the operation silently, with no message
            // shown.
            if (result.Selection is null)
            {
                if (result.ErrorMessage.Length > 0)
                {
                    _viewModel.ProfileErrorMessage = result.ErrorMessage;
                }

                return;
            }

            var selection = result.Selection;
            var response = await _images.UploadAsync(
                new AccountImageUpload(
                    selection.Bytes,
                    selection.MediaType,
                    selection.FocalX,
                    selection.FocalY,
                    selection.CropZoom));

            if (!response.Success)
            {
                _viewModel.ProfileErrorMessage = response.Message;
                return;
            }

            // The new version must be applied first, because LoadProfileImageAsync reads the
            // version from the view model.
            _viewModel.ApplyProfileImageVersion(response.Version);
            _viewModel.ProfileStatusMessage = response.Message;
            await LoadProfileImageAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation becomes this generic message, and the finally
            // block still releases the busy flag.
            _viewModel.ProfileErrorMessage =
                "The profile image could not be updated. Please try again.";
        }
        finally
        {
            AccountImageEditor.IsBusy = false;
        }
    }

    private async void OnRemoveImageClicked(object? sender, RoutedEventArgs e)
    {
        if (AccountImageEditor.IsBusy || _viewModel is null || _images is null)
        {
            return;
        }

        AccountImageEditor.IsBusy = true;
        _viewModel.ProfileErrorMessage = string.Empty;
        _viewModel.ProfileStatusMessage = string.Empty;

        try
        {
            var response = await _images.ResetAsync();

            if (!response.Success)
            {
                _viewModel.ProfileErrorMessage = response.Message;
                return;
            }

            // The shown image is cleared directly, since no thumbnail is loaded for a null
            // version.
            AccountImageEditor.ImageSource = null;
            _viewModel.ApplyProfileImageVersion(null);
            _viewModel.ProfileStatusMessage = response.Message;
        }
        catch
        {
            _viewModel.ProfileErrorMessage =
                "The profile image could not be removed. Please try again.";
        }
        finally
        {
            AccountImageEditor.IsBusy = false;
        }
    }

    private async void OnRemoveDeviceClicked(object? sender, RoutedEventArgs e)
    {
        // Each remove button's DataContext is the device row it belongs to, and the command's
        // CanExecute is checked before running it.
        if (_viewModel is not null &&
            sender is Button { DataContext: DeviceSessionViewModel device } &&
            _viewModel.RemoveDeviceCommand.CanExecute(device))
        {
            await _viewModel.RemoveDeviceCommand.ExecuteAsync(device);
        }
    }

    private async Task LoadProfileImageAsync()
    {
        if (_viewModel is null || _imageCache is null)
        {
            return;
        }

        // The version is captured before the await. If it changed while loading, a newer load is
        // responsible and this stale result is discarded. Ordinal comparison treats two nulls as
        // equal.
        var version = _viewModel.ProfileImageVersion;
        var image = await _imageCache.GetThumbnailAsync(version);

        if (!string.Equals(version, _viewModel.ProfileImageVersion, StringComparison.Ordinal))
        {
            return;
        }

        AccountImageEditor.ImageSource = image;
    }
}
