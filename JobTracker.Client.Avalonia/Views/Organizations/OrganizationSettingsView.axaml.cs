/*
 * Code-behind for an organisation settings panel that combines business details, document
 * templates, item suggestions, inventory and billing in tabs. The full constructor stores the view
 * model and image services, points both address views at the organisation and defers work until
 * the control is attached. On attach, and whenever the tab or access changes, a tab the user may
 * see is picked, and business details load at most once through one shared task. Callers configure
 * the template, billing and inventory parts afterwards. Image buttons upload or reset pictures and
 * reload thumbnails from the cache, while the grid switches between one and two columns by width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Views.Addresses;
using JobTracker.Client.Avalonia.Views.Inventory;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public sealed partial class OrganizationSettingsView : UserControl
{
    /// <summary>
    /// Widths at or above this value use the two-column layout.
    /// </summary>
    private const double WideLayoutBreakpoint = 940;

    private readonly OrganizationSettingsViewModel? _viewModel;
    private readonly IOrganizationImageClientService? _images;
    private readonly AvaloniaOrganizationImageCache? _imageCache;
    private readonly AvaloniaImagePicker? _imagePicker;
    private bool _initialized;
    /// <summary>
    /// The details load that is running, kept so that concurrent callers await the same task
    /// instead of starting a second load.
    /// </summary>
    private Task? _loadingDetails;
    /// <summary>
    /// Starts false, so a first size event below the breakpoint leaves the grid definitions
    /// untouched; only a change of mode rewrites them.
    /// </summary>
    private bool _usesWideLayout;

    /// <summary>
    /// Leaves every service field null, so the details and image paths below stop at their null
    /// checks.
    /// </summary>
    public OrganizationSettingsView() { InitializeComponent(); }

    public OrganizationSettingsView(
        OrganizationSettingsViewModel viewModel,
        IOrganizationAddressClientService addresses,
        IOrganizationImageClientService images,
        AvaloniaOrganizationImageCache imageCache,
        AvaloniaImagePicker imagePicker) : this()
    {
        _viewModel = viewModel;
        _images = images;
        _imageCache = imageCache;
        _imagePicker = imagePicker;
        DataContext = viewModel;
        PhysicalAddressView.Configure(viewModel.OrganizationId, addresses, AddressLookupPurpose.OrganizationWorkplace);
        PostalAddressView.Configure(viewModel.OrganizationId, addresses, AddressLookupPurpose.OrganizationWorkplace);
        // Tab selection and the first details load wait until the control is attached to the
        // visual tree.
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    public void ConfigureJobSettings(JobsViewModel jobs) => ItemSuggestions.Configure(jobs);

    public void ConfigureBilling(OrganizationBillingViewModel billing) => BillingView.DataContext = billing;
    public bool IsBillingSelected => SettingsTabs.SelectedItem == BillingTab;
    public event Action? BillingSelectionChanged;
    public void ShowBilling() => SettingsTabs.SelectedItem = BillingTab;

    /// <summary>
    /// Refreshes only when the control is loaded and the billing tab is showing; otherwise returns
    /// a completed task.
    /// </summary>
    public Task RefreshBillingIfVisibleAsync() =>
        IsLoaded && IsBillingSelected
            ? BillingView.RefreshAsync()
            : Task.CompletedTask;

    public void RefreshBillingCountdown()
    {
        if (IsBillingSelected)
            (BillingView.DataContext as OrganizationBillingViewModel)?.RefreshCountdown();
    }

    public void ConfigureInventory(InventorySettingsViewModel model) => InventoryOptions.Configure(model);
    public InventorySettingsViewModel? InventorySettings => InventoryOptions.ViewModel;

    /// <summary>
    /// The four template views; the pending, working, discard and access members below act on each
    /// of them.
    /// </summary>
    private IEnumerable<DocumentTemplateSettingsView> Templates => [JobCards, QuoteTemplates, InvoiceTemplates, ReceiptTemplates];

    public void ConfigureTemplate(DocumentTemplateSettingsViewModel model, ServerEventsService events)
    {
        // Receipt, Invoice and Quote map to their own views, and any other kind goes to the job
        // card view.
        var view = model.Kind switch
        {
            DocumentTemplateKind.Receipt => ReceiptTemplates,
            DocumentTemplateKind.Invoice => InvoiceTemplates,
            DocumentTemplateKind.Quote => QuoteTemplates,
            _ => JobCards
        };
        // InitializeDetailsAsync is passed so that a template view can trigger the same shared,
        // once-only details load.
        view.Configure(model, events, _viewModel!, _images!, InitializeDetailsAsync);
    }

    public bool HasPendingTemplateOperation => Templates.Any(view => view.IsWorking);
    public bool HasPendingTemplate => Templates.Any(view => view.HasPending);

    public void DiscardTemplate()
    {
        foreach (var view in Templates)
            view.Discard();
    }

    public void RefreshAccess()
    {
        // The view model refreshes first so that the tab selection at the end sees the updated
        // permissions.
        _viewModel?.RefreshAccess();
        foreach (var view in Templates)
            view.RefreshAccess();
        InventorySettings?.RefreshAccess();
        SelectAvailableTab();
    }

    /// <summary>
    /// Picks a tab the current permissions allow. Without CanView, item suggestions lead to the
    /// Templates tab, otherwise Inventory, otherwise Billing, otherwise nothing. For example, a
    /// user with only inventory access who is on Details is moved to Inventory.
    /// </summary>
    private void SelectAvailableTab()
    {
        if (DataContext is not OrganizationSettingsViewModel model)
            return;
        // The billing tab is kept whenever billing may be viewed, whatever the other permissions.
        if (IsBillingSelected && model.CanViewBilling)
            return;

        if (!model.CanView)
        {
            if (model.CanViewItemSuggestions)
                TemplateTabs.SelectedItem = ItemsTab;
            if (SettingsTabs.SelectedItem != InventoryTab || !model.CanViewInventory)
                SettingsTabs.SelectedItem = model.CanViewItemSuggestions
                    ? TemplatesTab
                    : model.CanViewInventory ? InventoryTab : model.CanViewBilling ? BillingTab : null;
        }
        else
        {
            // With CanView, the hidden items tab falls back to the general template tab, and an
            // empty or forbidden inventory selection falls back to Details.
            if (!model.CanViewItemSuggestions && TemplateTabs.SelectedItem == ItemsTab)
                TemplateTabs.SelectedItem = GeneralTemplateTab;
            if (SettingsTabs.SelectedItem == null ||
                (!model.CanViewInventory && SettingsTabs.SelectedItem == InventoryTab))
                SettingsTabs.SelectedItem = DetailsTab;
        }
    }

    private void OnShowBusinessDetails(object? sender, RoutedEventArgs e) => SettingsTabs.SelectedItem = DetailsTab;

    private async void OnSettingsTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from the nested template tabs, so only changes on the
        // outer tab control are handled.
        if (e.Source != SettingsTabs)
            return;
        BillingSelectionChanged?.Invoke();
        if (IsLoaded && SettingsTabs.SelectedItem == DetailsTab)
            await InitializeDetailsAsync();
    }

    private async void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        SelectAvailableTab();
        // When attach leaves billing selected, details wait until the Details tab is chosen.
        if (!IsBillingSelected)
            await InitializeDetailsAsync();
    }

    /// <summary>
    /// Returns the running load if there is one. Once a load has succeeded, or when the user cannot
    /// view details, it returns a completed task. A failed or cancelled load leaves _initialized
    /// false, so the next call tries again.
    /// </summary>
    private Task InitializeDetailsAsync()
    {
        if (_loadingDetails is { IsCompleted: false })
            return _loadingDetails;
        return _initialized || _viewModel?.CanView != true
            ? Task.CompletedTask
            : _loadingDetails = LoadBusinessDetailsAsync(_viewModel);
    }

    private async Task LoadBusinessDetailsAsync(OrganizationSettingsViewModel business)
    {
        // Both image editors show busy for the whole load and are reset in finally on every exit.
        OrganizationImageEditor.IsBusy = true;
        DocumentLogoEditor.IsBusy = true;

        try
        {
            if (await business.InitializeAsync())
            {
                // Once the view model has loaded, the address views take its addresses as their
                // accepted state.
                AcceptAddresses();

                // Both thumbnails load in parallel, and _initialized is set only after both
                // finish.
                await Task.WhenAll(
                    LoadOrganizationImageAsync(OrganizationImageKind.Identity),
                    LoadOrganizationImageAsync(OrganizationImageKind.DocumentLogo));
                _initialized = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            OrganizationImageEditor.IsBusy = false;
            DocumentLogoEditor.IsBusy = false;
        }
    }

    private void OnSettingsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // For example, a width of 940 gives the wide layout and 939 the narrow one.
        var wide = e.NewSize.Width >= WideLayoutBreakpoint;
        if (_usesWideLayout == wide)
            return;

        _usesWideLayout = wide;
        // Wide mode has two star columns with a 42-pixel gap and three rows. Narrow mode has one
        // column with the three sections stacked in rows 0, 2 and 4, separated by 24-pixel rows.
        SettingsLayout.ColumnDefinitions = new ColumnDefinitions(
            wide ? "*,42,*" : "*");
        SettingsLayout.RowDefinitions = new RowDefinitions(
            wide ? "Auto,24,Auto" : "Auto,24,Auto,24,Auto");

        Grid.SetRow(IdentitySection, 0);
        Grid.SetColumn(IdentitySection, 0);
        Grid.SetRow(ContactSection, 2);
        Grid.SetColumn(ContactSection, 0);
        // In wide mode, the workplace section fills the right column across all three rows.
        Grid.SetRow(WorkplaceSection, wide ? 0 : 4);
        Grid.SetColumn(WorkplaceSection, wide ? 2 : 0);
        Grid.SetRowSpan(WorkplaceSection, wide ? 3 : 1);
    }

    private async void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || !_viewModel.CanEdit)
            return;

        // Addresses are accepted again only after a successful save.
        if (await _viewModel.SaveAsync())
            AcceptAddresses();
    }

    private async void OnChooseImageClicked(object? sender, RoutedEventArgs e)
    {
        // Any sender other than the document logo editor is treated as the identity image.
        var kind = sender == DocumentLogoEditor ? OrganizationImageKind.DocumentLogo : OrganizationImageKind.Identity;
        var editor = GetEditor(kind);
        // The view model busy flag and the editor busy flag both block re-entry while an image
        // operation or details load runs.
        if (_viewModel?.IsBusy == true || editor.IsBusy || _viewModel is null || _images is null || _imagePicker is null || !_viewModel.CanEdit)
            return;

        editor.IsBusy = true;
        _viewModel.IsBusy = true;
        _viewModel.ErrorMessage = string.Empty;
        _viewModel.StatusMessage = string.Empty;

        try
        {
            var chooseResult = await _imagePicker.ChooseAsync(this, kind == OrganizationImageKind.DocumentLogo ? "Choose a document logo" : "Choose an organisation image", kind == OrganizationImageKind.DocumentLogo);
            var choice = chooseResult.Selection;
            if (choice is null)
            {
                // A null selection with an empty error message returns without reporting anything.
                if (chooseResult.ErrorMessage.Length > 0)
                    _viewModel.ErrorMessage = chooseResult.ErrorMessage;
                return;
            }

            var result = await _images.UploadAsync(_viewModel.OrganizationId,
                new(choice.Bytes, choice.MediaType, choice.FocalX, choice.FocalY, choice.CropZoom), kind);
            if (!result.Success)
            {
                _viewModel.ErrorMessage = result.Message;
                return;
            }

            // The new version is recorded before reloading, so the version check in
            // LoadOrganizationImageAsync matches this upload.
            _viewModel.ApplyLogoImageVersion(result.Version, kind);
            _viewModel.StatusMessage = result.Message;
            await LoadOrganizationImageAsync(kind);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _viewModel.ErrorMessage = "The organisation image could not be updated. Please try again.";
        }
        finally
        {
            // Runs on every exit, including the early returns, so neither busy flag stays set.
            editor.IsBusy = false;
            _viewModel.IsBusy = false;
        }
    }

    private async void OnRemoveImageClicked(object? sender, RoutedEventArgs e)
    {
        var kind = sender == DocumentLogoEditor ? OrganizationImageKind.DocumentLogo : OrganizationImageKind.Identity;
        var editor = GetEditor(kind);
        if (_viewModel?.IsBusy == true || editor.IsBusy || _viewModel is null || _images is null || !_viewModel.CanEdit)
            return;

        editor.IsBusy = true;
        _viewModel.IsBusy = true;
        _viewModel.ErrorMessage = string.Empty;
        _viewModel.StatusMessage = string.Empty;

        try
        {
            // This path has no separate cancellation catch, so a cancellation here shows the
            // generic removal message.
            var result = await _images.ResetAsync(_viewModel.OrganizationId, kind);
            if (!result.Success)
            {
                _viewModel.ErrorMessage = result.Message;
                return;
            }

            // The editor image is cleared directly instead of being reloaded from the cache.
            editor.ImageSource = null;
            _viewModel.ApplyLogoImageVersion(null, kind);
            _viewModel.StatusMessage = result.Message;
        }
        catch
        {
            _viewModel.ErrorMessage = "The organisation image could not be removed. Please try again.";
        }
        finally
        {
            editor.IsBusy = false;
            _viewModel.IsBusy = false;
        }
    }

    private void AcceptAddresses()
    {
        PhysicalAddressView.AcceptExistingAddress();
        PostalAddressView.AcceptExistingAddress();
    }

    private ImageEditor GetEditor(OrganizationImageKind kind)
    {
        return kind == OrganizationImageKind.DocumentLogo ? DocumentLogoEditor : OrganizationImageEditor;
    }

    private async Task LoadOrganizationImageAsync(OrganizationImageKind kind)
    {
        if (_viewModel is null || _imageCache is null)
            return;

        // The version is captured before the await so it can be compared afterwards.
        var version = kind == OrganizationImageKind.DocumentLogo ? _viewModel.DocumentLogoVersion : _viewModel.LogoImageVersion;
        var image = await _imageCache.GetThumbnailAsync(_viewModel.OrganizationId, version, kind);
        // If the version changed during the fetch, for example because an upload finished, this
        // stale thumbnail is dropped. The ordinal comparison treats two null versions as equal.
        if (!string.Equals(version, kind == OrganizationImageKind.DocumentLogo ? _viewModel.DocumentLogoVersion : _viewModel.LogoImageVersion, StringComparison.Ordinal))
            return;
        GetEditor(kind).ImageSource = image;
    }
}
