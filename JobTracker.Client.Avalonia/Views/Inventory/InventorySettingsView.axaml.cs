/*
 * Hosts the inventory settings view model and refreshes it with false when the control loads. The
 * model must already be in DataContext when Loaded fires, or no refresh happens. Unsaved edits
 * need confirmation before being replaced.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.ViewModels.Inventory;

namespace JobTracker.Client.Avalonia.Views.Inventory
{
    public partial class InventorySettingsView : UserControl
    {
        public InventorySettingsView()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                if (ViewModel is { } vm)
                    await vm.RefreshAsync(false);
            };
        }

        public InventorySettingsViewModel? ViewModel => DataContext as InventorySettingsViewModel;

        public void Configure(InventorySettingsViewModel model)
        {
            DataContext = model;
        }

        private async void OnUseLatest(object? sender, RoutedEventArgs e)
        {
            // Quits while the model is busy or when the control has no owning Window for the
            // dialog.
            if (ViewModel is not { IsBusy: false } model ||
                TopLevel.GetTopLevel(this) is not Window owner)
                return;

            // Models without unsaved changes skip the prompt. Declining it leaves the edits
            // untouched.
            if (model.IsDirty && !await JobDraftConfirmation.ShowAsync(
                    owner,
                    "Discard your changes and use the saved inventory settings?"))
                return;

            await model.UseLatestCommand.ExecuteAsync(null);
        }
    }
}
