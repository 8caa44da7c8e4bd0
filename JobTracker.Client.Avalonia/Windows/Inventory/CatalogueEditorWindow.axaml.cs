/*
 * Hosts a catalogue item editor view model: the constructor binds it, feeds its unsaved and
 * pending state to the base window's close checks, and subscribes to its events until the window
 * closes. Stock movement requests open a dialog, and the buttons confirm before dirty edits are
 * discarded.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;

namespace JobTracker.Client.Avalonia.Windows.Inventory;

public partial class CatalogueEditorWindow : DraftDocumentWindow
{
    public CatalogueEditorWindow() => InitializeComponent();

    public CatalogueEditorWindow(CatalogueEditorViewModel model) : this()
    {
        DataContext = model;
        // These read the model each time they are called rather than copying its current state.
        HasUnsavedChanges = () => model.HasUnsavedChanges;
        HasPendingOperation = () => model.HasPendingOperation;
        model.MovementRequested += OnMovement;
        model.PropertyChanged += OnModelChanged;
        Closed += (_, _) =>
        {
            model.MovementRequested -= OnMovement;
            model.PropertyChanged -= OnModelChanged;
        };
        // The model starts loading only once the window is shown.
        Opened += async (_, _) => await model.InitializeAsync();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DataContext is not CatalogueEditorViewModel model)
        {
            return;
        }

        // Losing view access closes the window without the unsaved-changes prompt.
        if (!model.CanView)
        {
            CloseWithoutPrompt();
        }
        else if (e.PropertyName == nameof(CatalogueEditorViewModel.IsEditing) && model.IsEditing)
        {
            DocumentTabs.SelectedIndex = 0;
        }
    }

    private async void OnMovement(StockMovementViewModel? draft)
    {
        if (DataContext is not CatalogueEditorViewModel model)
        {
            return;
        }

        try
        {
            await new StockMovementWindow(draft!).ShowRememberedDialogAsync(this);
        }
        finally
        {
            // The model is told the movement ended even if the dialog throws.
            await model.CloseMovementAsync();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnCancelEdit(object? sender, RoutedEventArgs e)
    {
        // Because && binds tighter than ||, the prompt appears only when the model is dirty.
        if (DataContext is not CatalogueEditorViewModel model || model.HasPendingOperation ||
            model.IsDirty && !await JobDraftConfirmation.ShowAsync(this, "Discard the unsaved item changes?"))
        {
            return;
        }
        // An item that was never saved has no stored state to revert to, so the window closes
        // instead.
        if (!model.IsSaved)
        {
            CloseWithoutPrompt();
        }
        else
        {
            model.CancelEditing();
        }
    }

    private async void OnUseLatest(object? sender, RoutedEventArgs e)
    {
        // Only a saved item with dirty edits is confirmed; other states load the latest without
        // asking.
        if (DataContext is not CatalogueEditorViewModel model || model.HasPendingOperation ||
            model.IsSaved && model.IsDirty &&
            !await JobDraftConfirmation.ShowAsync(this, "Discard your edits and use the saved item?"))
        {
            return;
        }
        await model.UseLatestAsync();
    }
}
