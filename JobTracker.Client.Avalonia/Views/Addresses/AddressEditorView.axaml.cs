/*
 * Keeps an address picker control and the bound AddressEditorViewModel's AddressLine in step in
 * both directions, but only while the view is in the visual tree. Picker changes push either a
 * provider lookup or the typed text into the editor. Editor AddressLine changes are shown back in
 * the picker, and an equality check stops them echoing. The view also sizes the details flyout to
 * the screen and hands picker setup to JobAddressPickerSetup.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CyvaTia.UI.Avalonia.AddressPicker.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Addresses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Avalonia.Views.Addresses;

public partial class AddressEditorView : UserControl
{
    /// <summary>
    /// The editor currently subscribed to; null while detached or when DataContext is not an
    /// AddressEditorViewModel.
    /// </summary>
    private AddressEditorViewModel? _editor;

    public AddressEditorView()
    {
        InitializeComponent();

        // Follow the editor only while the view is attached to the visual tree.
        AttachedToVisualTree += (_, _) => BindEditor(DataContext as AddressEditorViewModel);
        DetachedFromVisualTree += (_, _) => BindEditor(null);
        DataContextChanged += (_, _) =>
        {
            // Without a TopLevel the view is detached, so binding is left to the
            // AttachedToVisualTree handler.
            if (TopLevel.GetTopLevel(this) != null)
                BindEditor(DataContext as AddressEditorViewModel);
        };
        AddressPicker.PropertyChanged += (_, change) =>
        {
            var editor = _editor;
            // Picker changes are ignored unless the editor has ShowPicker set.
            if (editor?.ShowPicker != true) return;

            // Only a selection with a ProviderId counts as a lookup; selections built by
            // DisplayAddress have none and are not applied back as lookups.
            if (change.Property == TELRATROAddressPicker.SelectedAddressProperty &&
                AddressPicker.SelectedAddress is { } selection &&
                !string.IsNullOrEmpty(selection.ProviderId))
            {
                editor.ApplyLookup(OrganizationAddressPickerDataSource.ToDto(selection));
                return;
            }

            if (change.Property == TELRATROAddressPicker.TextProperty)
                editor.AddressLine = AddressPicker.Text ?? string.Empty;
        };
    }

    private void BindEditor(AddressEditorViewModel? editor)
    {
        // Unsubscribing first means rebinding never leaves two editors subscribed.
        if (_editor != null)
            _editor.PropertyChanged -= OnEditorChanged;
        _editor = editor;
        if (editor == null) return;

        editor.PropertyChanged += OnEditorChanged;
        DisplayAddress(editor.AddressLine);
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs change)
    {
        if (change.PropertyName == nameof(AddressEditorViewModel.AddressLine) && _editor is { } editor)
            DisplayAddress(editor.AddressLine);
    }

    private void DisplayAddress(string? address)
    {
        // Returning when the picker already shows this value stops text that came from the picker
        // from resetting it.
        if (address == AddressPicker.Text || address == AddressPicker.SelectedAddress?.FormattedAddress) return;
        if (string.IsNullOrWhiteSpace(address)) { AddressPicker.Clear(); return; }
        AddressPicker.SelectedAddress = new()
        {
            FormattedAddress = address
        };
    }

    private void OnDetailsOpening(object? sender, EventArgs e)
    {
        if (sender is not Flyout { Content: Grid details } || TopLevel.GetTopLevel(this) is not { } topLevel)
            return;

        var screen = topLevel.Screens?.ScreenFromVisual(DetailsButton);
        // Converts the screen working area to device-independent units, falling back to the
        // window's client size when no screen is found.
        var available = screen?.WorkingArea.Size.ToSize(screen.Scaling) ?? topLevel.ClientSize;
        // A 1000-wide area gives 388 and a 300-wide area gives 260; the width never drops below 1.
        details.Width = Math.Clamp(available.Width - 40, 1, 388);
        details.MaxHeight = Math.Max(1, available.Height - 48);
    }

    private void OnCloseDetails(object? sender, RoutedEventArgs e) => DetailsButton.Flyout?.Hide();

    public void Configure(
        Guid organizationId,
        IOrganizationAddressClientService? addresses,
        AddressLookupPurpose purpose = AddressLookupPurpose.OrganizationWorkplace)
    {
        JobTracker.Client.Avalonia.Services.JobAddressPickerSetup.Configure(AddressPicker, organizationId, addresses, purpose);
    }

    public void AcceptExistingAddress() => JobTracker.Client.Avalonia.Services.JobAddressPickerSetup.AcceptExisting(AddressPicker);
}
