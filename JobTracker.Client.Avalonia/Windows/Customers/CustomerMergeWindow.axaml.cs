using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Accounts;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace JobTracker.Client.Avalonia.Windows.Customers;

public partial class CustomerMergeWindow : DraftDocumentWindow {
    public CustomerMergeWindow() => InitializeComponent();

    /// <summary>
    /// Without a live events service the window still works; the subscription call receives null
    /// and any live refresh is left to that helper.
    /// </summary>
    public CustomerMergeWindow(CustomerMergeViewModel model, ServerEventsService? events = null) : this() {
        DataContext = model;
        // Closing is treated as pending while the view model is busy, such as mid-merge.
        HasPendingOperation = () => model.IsBusy;
        WindowLiveSubscription.ObserveCustomers(this, events, model.OrganizationId, model.RefreshLiveAsync, true);
        model.Merged += OnMerged;
        // Unhooks on close so the view model, which may outlive this window, keeps no reference to
        // it.
        Closed += (_, _) => model.Merged -= OnMerged;
    }

    /// <summary>
    /// Merge already committed, so closing skips the unsaved-draft prompt.
    /// </summary>
    private void OnMerged(CustomerDto customer) => CloseWithoutPrompt();

    private void OnClose(object? sender, global::Avalonia.Interactivity.RoutedEventArgs args) => Close();
}
