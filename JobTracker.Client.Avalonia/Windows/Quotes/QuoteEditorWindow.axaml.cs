/*
 * Connects a quote editor view model to the desktop window. The constructor sets the model as
 * DataContext and configures the invoice and job sections only when those services are registered.
 * It subscribes to the model's job, customer and print requests and to server events, and it
 * detaches all of these when the window closes. Workspace changes and restored connections refresh
 * live and pricing data for the matching organization while the window is visible. Session or
 * connection changes re-check access and close the window without a prompt if viewing is no longer
 * allowed. Save choices, invoicing, previews, reload and cancel check the model's capability flags
 * first and report failures through its ErrorMessage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Avalonia.Windows.Jobs;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Client.Avalonia.Windows.Quotes;

public partial class QuoteEditorWindow : DraftDocumentWindow
{
    public QuoteEditorWindow()
    {
        InitializeComponent();
        // Save button choices are hooked in the parameterless constructor, which the model
        // constructor chains to, so both ways of building the window handle them.
        SaveActions.Chosen += OnSaveChoice;
    }

    public QuoteEditorWindow(QuoteEditorViewModel model) : this()
    {
        DataContext = model;
        // These delegates read the model each time they run, so they report the current dirty and
        // busy state rather than the state at construction.
        HasUnsavedChanges = () => model.IsDirty;
        HasPendingOperation = () => model.IsBusy;
        var services = AppBootstrapper.Services;
        var grids = services.GetRequiredService<Core.State.DirectoryGridSettings>();
        DocumentForm.LineItems.ConfigureLayout(grids);
        // GetService returns null for an unregistered service, so each section is configured only
        // when its feature's client service exists.
        if(services.GetService<IInvoicesClientService>() is not null)
        {
            InvoicesSection.Configure(model);
        }
        if(services.GetService<IJobsClientService>() is not null)
        {
            JobsSection.Configure(model);
        }
        // Runs after DataContext is assigned because ConfigureAddresses does nothing unless
        // DataContext is a QuoteEditorViewModel.
        ConfigureAddresses(services.GetRequiredService<IOrganizationAddressClientService>());
        var events = services.GetRequiredService<ServerEventsService>();
        var session = services.GetRequiredService<Core.State.OrganizationSessionStore>();
        var connection = services.GetRequiredService<ConnectionAccessState>();
        model.PropertyChanged += OnEditingChanged;
        model.JobCreationRequested += OnCreateJob;
        model.CustomerCreationRequested += OnCreateCustomer;
        model.PrintRequested += OnPrint;
        // Loading is deferred until the window has actually opened rather than done in the
        // constructor.
        Opened += async (_,_) => await model.InitializeAsync();
        events.WorkspaceChanged += OnWorkspaceChanged;
        events.ConnectionRestored += OnConnectionRestored;
        // Reacts only to IsEditing changes. The existing address is accepted both when editing
        // starts and when it ends, and entering edit mode also switches to the first tab.
        void OnEditingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != "IsEditing")
            {
                return;
            }
            DocumentForm.AcceptExistingAddress();
            if (model.IsEditing)
            {
                QuoteTabs.SelectedIndex = 0;
            }
        }
        // Ignores events for another organization or those arriving while the window is hidden.
        // Jobs changes run the pricing and live refreshes concurrently; Quotes, Invoices and
        // Inventory changes refresh live data only; any other kind does nothing.
        async Task OnWorkspaceChanged(WorkspaceChangedEvent change, CancellationToken ct)
        {
            if (!IsVisible || ct.IsCancellationRequested ||
                change.OrganizationId != model.OrganizationId)
            {
                return;
            }

            if (change.Kind == WorkspaceChangeKind.Jobs)
            {
                await Task.WhenAll(model.RefreshPricingAsync(), model.RefreshLiveAsync());
                return;
            }

            if (change.Kind is WorkspaceChangeKind.Quotes or
                WorkspaceChangeKind.Invoices or WorkspaceChangeKind.Inventory)
            {
                await model.RefreshLiveAsync();
            }
        }
        // The restored flag is not consulted, so every notification that passes the visibility and
        // cancellation checks triggers both refreshes.
        async Task OnConnectionRestored(bool restored, CancellationToken ct)
        {
            if (!IsVisible || ct.IsCancellationRequested)
            {
                return;
            }

            await Task.WhenAll(model.RefreshLiveAsync(),
                model.RefreshPricingAsync());
        }
        // Session and connection notifications may arrive off the UI thread. In that case the same
        // call is posted back to the UI thread before the model is touched. If the recomputed
        // state no longer allows viewing, the window closes without the unsaved-changes prompt.
        void OnInvalidated(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => OnInvalidated(sender, args));
                return;
            }
            model.RefreshState();
            if (!model.CanView)
            {
                CloseWithoutPrompt();
            }
        }
        session.PropertyChanged += OnInvalidated;
        connection.PropertyChanged += OnInvalidated;
        // Closing detaches every handler attached above, so the service objects stop calling into
        // a closed window and no longer hold references to it.
        Closed += (_,_) =>
        {
            events.WorkspaceChanged -= OnWorkspaceChanged;
            events.ConnectionRestored -= OnConnectionRestored;
            session.PropertyChanged -= OnInvalidated;
            connection.PropertyChanged -= OnInvalidated;
            model.PropertyChanged -= OnEditingChanged;
            model.JobCreationRequested -= OnCreateJob;
            model.CustomerCreationRequested -= OnCreateCustomer;
            model.PrintRequested -= OnPrint;
        };
    }

    /// <summary>
    /// Public entry point that silently does nothing when DataContext is not a quote editor model,
    /// for example after the parameterless constructor alone.
    /// </summary>
    public void ConfigureAddresses(IOrganizationAddressClientService addresses)
    {
        if (DataContext is QuoteEditorViewModel model)
        {
            DocumentForm.ConfigureAddresses(model.OrganizationId, addresses,
                AddressLookupPurpose.Quote);
        }
    }

    /// <summary>
    /// Needs invoicing permission and a saved quote. The invoice source carries the saved revision
    /// and the selected version, which is null when none is selected. A null result from RaiseAsync
    /// becomes an empty string and clears any previous error.
    /// </summary>
    private async void OnInvoice(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not QuoteEditorViewModel model ||
            !model.CanInvoice || model.SavedQuote is not { } saved)
        {
            return;
        }

        model.ErrorMessage = await InvoiceWindows.RaiseAsync(this,
            new InvoiceSource(saved.OrganizationId,
                InvoiceLinkKind.Quote, saved.QuoteId, saved.Revision,
                model.SelectedVersion?.Version)) ?? string.Empty;
    }

    /// <summary>
    /// Issue and Email both require CanDeliver. Email also needs a recipient address that
    /// EmailShortcut can turn into a URI; otherwise the message points the user to the print option
    /// instead.
    /// </summary>
    private async void OnSaveChoice(DocumentSaveChoice choice)
    {
        if (DataContext is not QuoteEditorViewModel model)
        {
            return;
        }

        if (choice is DocumentSaveChoice.Issue or DocumentSaveChoice.Email &&
            !model.CanDeliver)
        {
            return;
        }
        if (choice == DocumentSaveChoice.Email &&
            EmailShortcut.CreateUri(model.Email) is null)
        {
            model.ErrorMessage = "Enter a recipient email address or choose "
                + DocumentSaveButton.PrintLabel + ".";
            return;
        }

        // Only a plain Save passes false; every other choice passes true.
        var saved = await model.SaveQuoteAsync(
            choice != DocumentSaveChoice.Save);
        // Save and Issue stop after saving. The remaining choices continue only if the result is
        // Issued, printing is allowed and the save left no error. Email then opens the mail step
        // for the issued version; any other choice opens a preview that prints as soon as it
        // opens.
        if (!(choice is DocumentSaveChoice.Save or DocumentSaveChoice.Issue) &&
            saved is { Status: QuoteStatus.Issued } issued &&
            model.CanPrint && model.ErrorMessage.Length <= 0)
        {
            if (choice == DocumentSaveChoice.Email)
            {
                await DocumentEmail.FromEditorAsync(this, model,
                    QuoteDocumentWindow.CreateSource(
                        model.OrganizationId, model.QuoteId, issued.Version));
            }
            else
            {
                await PreviewAsync(issued.Version, true);
            }
        }
    }

    /// <summary>
    /// The job draft is seeded from the saved quote. If the job window closes after the draft was
    /// saved and this window is still visible, live data is reloaded to pick up the new job.
    /// Failures while building or showing the window are reported through ErrorMessage instead of
    /// propagating.
    /// </summary>
    private async void OnCreateJob()
    {
        if (DataContext is not QuoteEditorViewModel model ||
            !model.CanCreateJob || model.SavedQuote is not { } quote)
        {
            return;
        }
        var services = AppBootstrapper.Services;
        var draft = new JobEditorViewModel(
            services.GetRequiredService<IJobsClientService>(),
            services.GetRequiredService<Core.State.OrganizationSessionStore>(),
            () => Task.CompletedTask,
            customers: services.GetRequiredService<ICustomersClientService>());
        draft.InitializeFromQuote(quote);
        try
        {
            var window = new JobEditorWindow(draft,
                services.GetRequiredService<IOrganizationAddressClientService>());
            window.Closed += async (_, _) =>
            {
                if (this.IsVisible && draft.IsSaved)
                {
                    await model.RefreshLiveAsync();
                }
            };
            await RecordWindows.ShowAsync(this, model.OrganizationId,
                "jobs.view", draft.JobId, window);
        }
        catch
        {
            model.ErrorMessage = "The job window could not be opened.";
        }
    }

    private async void OnCreateCustomer()
    {
        if (DataContext is not QuoteEditorViewModel editor ||
            !editor.CanCreateCustomer)
        {
            return;
        }

        // While the quote is in edit mode, customer creation is handed to LinkedDocumentWindows
        // and nothing below runs.
        if (editor.IsEditing)
        {
            await LinkedDocumentWindows.CreateCustomerAsync(this, editor);
            return;
        }

        var services = AppBootstrapper.Services;
        // The customer draft is linked to the saved quote, which may be null for a quote that has
        // not been saved.
        var draft = new CustomerEditorViewModel(
            services.GetRequiredService<ICustomersClientService>(),
            services.GetRequiredService<IJobsClientService>(),
            services.GetRequiredService<Core.State.OrganizationSessionStore>(),
            () => Task.CompletedTask,
            sourceQuote: editor.SavedQuote);
        editor.IsBusy = true;
        try
        {
            try
            {
                await new JobTracker.Client.Avalonia.Windows.Customers.CustomerEditorWindow(
                    draft, services.GetRequiredService<IOrganizationAddressClientService>(),
                    events: services.GetRequiredService<ServerEventsService>())
                    .ShowRememberedDialogAsync(this);
            }
            catch
            {
                editor.ErrorMessage = "The customer window could not be opened.";
            }
        }
        finally
        {
            // Runs whether the dialog opened, failed to open or was cancelled, always with a null
            // argument.
            await editor.CompleteCustomerCreationAsync(null);
        }
        // The quote is reloaded only when the dialog actually saved a customer.
        if (draft.SavedCustomer is null)
        {
            return;
        }
        await editor.ReloadAsync();
    }

    private async void OnPrint()
    {
        if (DataContext is QuoteEditorViewModel model)
        {
            await PreviewAsync(model.SelectedVersion?.Version);
        }
    }
    /// <summary>
    /// Shared by the print request and the issue-and-print save path; only the latter passes
    /// printOnOpen as true. Errors are cleared first, and IsBusy is reset in finally even if the
    /// preview fails to open. The preview is disposed once its dialog closes.
    /// </summary>
    private async Task PreviewAsync(int? version, bool printOnOpen = false)
    {
        if (DataContext is not QuoteEditorViewModel model ||
            !model.CanPrint)
        {
            return;
        }
        model.IsBusy = true;
        model.ErrorMessage = string.Empty;
        try
        {
            using var preview = QuoteDocumentWindow.Create(
                model.OrganizationId, model.QuoteId, version);
            preview.PrintOnOpen = printOnOpen;
            await preview.ShowRememberedDialogAsync(this);
        }
        catch
        {
            model.ErrorMessage =
                "The quote preview could not be opened. Please try again.";
        }
        finally
        {
            model.IsBusy = false;
        }
    }
    /// <summary>
    /// Ignored while the model is busy. Dirty edits need explicit confirmation before the reload
    /// discards them.
    /// </summary>
    private async void OnReload(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not QuoteEditorViewModel model || model.IsBusy)
        {
            return;
        }

        if (model.IsDirty &&
            !await JobDraftConfirmation.ShowAsync(this,
                "Discard your edits and reload the saved quote?"))
        {
            return;
        }

        await model.ReloadAsync();
    }

    private async void OnCancelEdit(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not QuoteEditorViewModel model || model.IsBusy)
        {
            return;
        }

        // An unsaved quote has no saved state to return to, so cancelling closes the window
        // instead.
        if (!model.IsSaved)
        {
            Close();
            return;
        }

        // A saved quote asks for confirmation only when there are edits, then leaves edit mode
        // through the model.
        if (model.IsDirty &&
            !await JobDraftConfirmation.ShowAsync(this,
                "Discard your quote edits?"))
        {
            return;
        }

        model.CancelEditing();
    }
}
