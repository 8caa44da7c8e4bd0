/*
 * Connects an invoice editor window to its view model and to session, connection and server-event
 * services, and starts invoice corrections. InitializeModel attaches local handlers that refresh
 * the model or close the window as outside state changes. ClosedCore detaches each of those
 * handlers when the window closes. The model's own initialization waits until the window has
 * opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Enums.Invoices;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Windows.Invoices;

public partial class InvoiceEditorWindow : DraftDocumentWindow
{
   private void InitializeModel(InvoiceEditorViewModel model)
   {
      // Model loading is deferred to the Opened event rather than run here.
      Opened += Window_Opened;
      var services = AppBootstrapper.Services;

      var session = services.GetRequiredService<OrganizationSessionStore>();
      var connection = services.GetRequiredService<ConnectionAccessState>();
      var events = services.GetRequiredService<ServerEventsService>();

      async void Window_Opened(object? sender, EventArgs e)
      {
         await model.InitializeAsync();
      }

      session.PropertyChanged += UpdateWindowState;
      connection.PropertyChanged += UpdateWindowState;
      events.WorkspaceChanged += WorkspaceChangedAsync;
      events.ConnectionRestored += ConnectionRestoredAsync;
      model.Deleted += CloseWithoutPrompt;
      model.CustomerCreationRequested += CreateCustomerAsync;

      async void CreateCustomerAsync()
      {
         // The flag is checked when the request arrives, so a request made while creation is
         // disallowed does nothing.
         if (model.CanCreateCustomer)
            await LinkedDocumentWindows.CreateCustomerAsync(this, model);
      }

      model.PropertyChanged += ModelPropertyChanged;
      Closed += ClosedCore;

      void ModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
      {
         // Only IsEditing changes matter. On every toggle the address form accepts the existing
         // address, and entering edit mode returns to the first tab.
         if (e.PropertyName != nameof(model.IsEditing))
            return;

         DocumentForm.AcceptExistingAddress();
         if (model.IsEditing)
            Tabs.SelectedIndex = 0;
      }

      void UpdateWindowState(object? sender, PropertyChangedEventArgs e)
      {
         // Session or connection changes can arrive off the UI thread, so the handler re-posts
         // itself to the UI thread before touching the model or the window.
         if (!Dispatcher.UIThread.CheckAccess())
         {
            Dispatcher.UIThread.Post(() => UpdateWindowState(sender, e));
            return;
         }

         model.RefreshState();
         // If the refreshed state no longer allows viewing, the window closes without any save
         // prompt.
         if (!model.CanView)
            CloseWithoutPrompt();
      }

      Task WorkspaceChangedAsync(WorkspaceChangedEvent change, CancellationToken ct)
      {
         // Hidden windows, cancelled deliveries and other organizations' changes finish
         // immediately.
         if (!IsVisible || ct.IsCancellationRequested || change.OrganizationId != model.OrganizationId)
            return Task.CompletedTask;

         // Inventory changes refresh pricing only. Invoice, quote and job changes refresh live
         // data, and any other kind is ignored.
         if (change.Kind == WorkspaceChangeKind.Inventory)
            return model.RefreshPricingAsync();

         return change.Kind is WorkspaceChangeKind.Invoices
            or WorkspaceChangeKind.Quotes or WorkspaceChangeKind.Jobs
            ? model.RefreshLiveAsync()
            : Task.CompletedTask;
      }

      Task ConnectionRestoredAsync(bool reconnected, CancellationToken ct)
      {
         // Both refreshes run concurrently, and the reconnected flag is not consulted.
         return !IsVisible || ct.IsCancellationRequested
            ? Task.CompletedTask : Task.WhenAll(model.RefreshLiveAsync(), model.RefreshPricingAsync());
      }

      void ClosedCore(object? sender, EventArgs e)
      {
         // The handlers capture the window and model, so leaving them attached would keep both
         // reachable from the services after close.
         session.PropertyChanged -= UpdateWindowState;
         connection.PropertyChanged -= UpdateWindowState;
         events.WorkspaceChanged -= WorkspaceChangedAsync;
         events.ConnectionRestored -= ConnectionRestoredAsync;
         model.Deleted -= CloseWithoutPrompt;
         model.CustomerCreationRequested -= CreateCustomerAsync;
         model.PropertyChanged -= ModelPropertyChanged;
      }
   }

   private async Task BeginCorrectionAsync(InvoiceAction action)
   {
      // A correction discards pending payment entries, so the user must confirm first; declining
      // leaves the model unchanged.
      if (Model.HasFinancialEntries
         && !await JobDraftConfirmation.ShowAsync(this, "Discard the unrecorded payment details?"))
         return;

      Model.BeginCorrection(action);
      // Focus goes to the amount box when editing a receipt, otherwise to the reason box while
      // correcting.
      if (Model.EditingReceipt)
         _ = ReceiptAmount.Focus();
      else if (Model.IsCorrecting)
         _ = ReceiptReason.Focus();
   }
}
