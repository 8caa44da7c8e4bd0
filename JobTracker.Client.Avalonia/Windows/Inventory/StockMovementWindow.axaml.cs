/*
 * Shows a stock movement view model in a draft window, feeding its dirty and busy flags to the
 * base window and closing it when the model saves or loses view access.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Inventory;

namespace JobTracker.Client.Avalonia.Windows.Inventory;

public partial class StockMovementWindow : DraftDocumentWindow
{
    public StockMovementWindow()
    {
        InitializeComponent();
    }

    public StockMovementWindow(StockMovementViewModel model)
        : this()
    {
        DataContext = model;
        // Delegates rather than copied values, so each check reads the model's current state.
        HasUnsavedChanges = () => model.IsDirty;
        HasPendingOperation = () => model.IsBusy;
        model.Saved += CloseWithoutPrompt;
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing on close stops the model's events from keeping this window alive.
        Closed += (_, _) =>
        {
            model.Saved -= CloseWithoutPrompt;
            model.PropertyChanged -= OnModelChanged;
        };
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every model property change rechecks CanView.
        if (DataContext is StockMovementViewModel model && !model.CanView)
            CloseWithoutPrompt();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
