/*
 * Hosts a job editor view model in a window. It wires the quotes, invoices and address sections,
 * and starts four data loads when the window opens. It also turns the view model's events into
 * child windows: customer editors, completion dialogs and job cards. Every subscription to the
 * view model and to server workspace events made in the constructor is removed when the window
 * closes. After a new job's first save, the window may open a job card and then closes itself
 * without a prompt.
 */
using System.ComponentModel;
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Views.Invoices;
using JobTracker.Client.Avalonia.Views.Jobs;
using JobTracker.Client.Avalonia.Views.Quotes;
using JobTracker.Client.Avalonia.Windows.Customers;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Jobs;

public partial class JobEditorWindow : JobDocumentWindow
{
    /// <summary>
    /// Default factory builds a job card window for just one job id. A caller can pass a
    /// replacement through the constructor, and both OnCreated and OnPrintClicked call whichever
    /// factory is stored here.
    /// </summary>
    private readonly Func<Guid, Guid, Window> _createCardWindow = (organizationId, jobId) =>
        JobCardWindow.Create(organizationId, [jobId]);

    /// <summary>
    /// The main constructor chains to this one through this(), so InitializeComponent runs before
    /// named controls such as QuotesSection or EditorForm are used.
    /// </summary>
    public JobEditorWindow()
    {
        InitializeComponent();
    }

    public JobEditorWindow(
        JobEditorViewModel editor,
        IOrganizationAddressClientService addresses,
        Func<Guid, Guid, Window>? createCardWindow = null) : this()
    {
        if (createCardWindow is not null)
        {
            _createCardWindow = createCardWindow;
        }

        DataContext = editor;
        // The quotes section is configured only when the bootstrapper has been built and a quotes
        // service is registered; otherwise it is left unconfigured. The invoices check below
        // follows the same rule.
        if (AppBootstrapper.IsBuilt && AppBootstrapper.Services.GetService<IQuotesClientService>() is { })
        {
            QuotesSection.Configure(editor);
        }

        if (AppBootstrapper.IsBuilt && AppBootstrapper.Services.GetService<IInvoicesClientService>() is { })
        {
            InvoicesSection.Configure(editor);
        }
        EditorForm.ConfigureAddresses(editor, addresses);
        // These are delegates rather than values, so each call reads the editor's current state
        // instead of a snapshot taken at construction.
        HasUnsavedChanges = () => editor.IsDirty;
        // CompletionDraft may be null; comparing with true treats a missing draft as not busy.
        HasPendingOperation = () => editor.IsBusy || editor.CompletionDraft?.IsBusy == true;
        Opened += async (_, _) =>
        {
            // The four loads run concurrently, and Task.WhenAll waits for all of them; a failure
            // in any one surfaces inside this async event handler.
            await Task.WhenAll(
                editor.LoadItemSuggestionsAsync(),
                editor.InitializeCreationPreferencesAsync(),
                editor.LoadAssigneesAsync(),
                editor.LoadStockRequirementsAsync());
        };
        if (AppBootstrapper.IsBuilt && AppBootstrapper.Services.GetService<ServerEventsService>() is { } events)
        {
            // The handler is detached on Closed, so workspace events no longer reach a closed
            // window.
            events.WorkspaceChanged += RefreshOnWorkspaceChangedAsync;
            Closed += (_, _) => events.WorkspaceChanged -= RefreshOnWorkspaceChangedAsync;
        }

        // Saved is hooked only for a job that has not yet been saved. Saving an existing job
        // therefore leaves the window open.
        if (!editor.IsSaved)
        {
            editor.Saved += OnCreated;
        }
        editor.PropertyChanged += OnEditorChanged;
        editor.CustomerCreationRequested += OnCreateCustomer;
        editor.CompletionRequested += OnCompletionRequested;
        Closed += (_, _) =>
        {
            // Removing a handler that was never added, or was already removed by OnCreated, has no
            // effect.
            editor.Saved -= OnCreated;
            editor.PropertyChanged -= OnEditorChanged;
            editor.CustomerCreationRequested -= OnCreateCustomer;
            editor.CompletionRequested -= OnCompletionRequested;
        };
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When customer access is revoked, every customer editor owned by this window is closed
        // without a prompt. ToArray takes a copy first because closing a window changes
        // OwnedWindows during the loop.
        if (e.PropertyName == nameof(JobEditorViewModel.CanViewCustomers)
            && DataContext is JobEditorViewModel { CanViewCustomers: false })
        {
            foreach (var child in OwnedWindows.ToArray())
            {
                if (child is CustomerEditorWindow window)
                {
                    window.CloseWithoutPrompt();
                }
            }
        }

        // Only IsEditing changes go on to the address and tab handling below.
        if (e.PropertyName != nameof(JobEditorViewModel.IsEditing))
        {
            return;
        }

        EditorForm.AcceptExistingAddress();
        // Entering edit mode switches to the first tab and refreshes assignees without awaiting
        // the result.
        if (DataContext is JobEditorViewModel editor && editor.IsEditing)
        {
            DocumentTabs.SelectedIndex = 0;
            _ = editor.LoadAssigneesAsync();
        }
    }

    private async Task RefreshOnWorkspaceChangedAsync(
        WorkspaceChangedEvent change,
        CancellationToken cancellationToken)
    {
        // The event is ignored when the window is hidden, the token is cancelled, the organization
        // differs, or the kind is neither Jobs nor Inventory. For example, an Inventory change for
        // this window's organization reloads the stock requirements.
        if (!IsVisible
            || cancellationToken.IsCancellationRequested
            || change.OrganizationId != (DataContext as JobEditorViewModel)?.OrganizationId
            || (change.Kind != WorkspaceChangeKind.Jobs
                && change.Kind != WorkspaceChangeKind.Inventory))
        {
            return;
        }
        await ((JobEditorViewModel)DataContext).LoadStockRequirementsAsync();
    }

    private async void OnCreated()
    {
        if (DataContext is not JobEditorViewModel editor)
        {
            return;
        }

        // The handler is unsubscribed first so later saves do not run it again.
        editor.Saved -= OnCreated;
        if (editor.PrintCreatedJob)
        {
            try
            {
                var card = _createCardWindow(editor.OrganizationId, editor.JobId);
                // The card is given this window's owner, if there is one, because this window
                // closes right after.
                if (Owner is Window owner)
                {
                    await card.ShowRememberedAsync(owner);
                }
                else
                {
                    await card.ShowRememberedAsync();
                }
            }
            catch
            {
                // On failure the window stays open with a message instead of closing, so the job
                // card can still be printed from here.
                editor.ErrorMessage = "The job was saved, but its print preview could not open. Use Print job card to try again.";
                return;
            }
        }
        CloseWithoutPrompt();
    }

    private async void OnCompletionRequested(bool itemsOnly)
    {
        if (DataContext is not JobEditorViewModel editor)
        {
            return;
        }

        // The completion dialog reports true when the Completion tab should be shown.
        if (await JobCompletionWindow.ShowForAsync(this, editor, itemsOnly))
        {
            DocumentTabs.SelectedItem = CompletionTab;
        }
    }

    private async void OnCreateCustomer()
    {
        if (DataContext is not JobEditorViewModel { CanCreateCustomer: true } editor)
        {
            return;
        }

        var services = AppBootstrapper.Services;
        var editing = editor.IsEditing;
        // In edit mode the draft starts from customer details built from the form. Otherwise it
        // starts from the saved job as its source.
        var draft = editing
            ? new CustomerEditorViewModel(
                services.GetRequiredService<ICustomersClientService>(),
                services.GetRequiredService<IJobsClientService>(),
                services.GetRequiredService<OrganizationSessionStore>(),
                () => Task.CompletedTask,
                initialDetails: editor.BuildCustomerDetails())
            : new CustomerEditorViewModel(
                services.GetRequiredService<ICustomersClientService>(),
                services.GetRequiredService<IJobsClientService>(),
                services.GetRequiredService<OrganizationSessionStore>(),
                () => Task.CompletedTask,
                sourceJob: editor.SavedJob);
        // Setting IsBusy also makes HasPendingOperation report true while the dialog is open.
        editor.IsBusy = true;
        try
        {
            await new CustomerEditorWindow(
                draft,
                services.GetRequiredService<IOrganizationAddressClientService>(),
                closeAfterSave: true,
                events: services.GetRequiredService<ServerEventsService>()).ShowRememberedDialogAsync(this);
        }
        catch
        {
            editor.ErrorMessage = "The customer window could not be opened.";
        }
        finally
        {
            // This always runs, even if the window failed to open, and passes the saved customer
            // only in edit mode.
            await editor.CompleteCustomerCreationAsync(editing ? draft.SavedCustomer : null);
        }
        // A saved job whose customer was just created is refreshed to pick up the new link.
        // Nothing more happens when editing or when no customer was saved.
        if (draft.SavedCustomer is null || editing)
        {
            return;
        }

        await editor.RefreshAfterCustomerLinkAsync();
    }

    private void OnCloseClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private async void OnPrintClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Printing is allowed only when CanPrint is set, and the card window is owned by this
        // window.
        if (DataContext is JobEditorViewModel editor
            && editor.CanPrint)
        {
            await _createCardWindow(editor.OrganizationId, editor.JobId).ShowRememberedAsync(this);
        }
    }

    private async void OnReloadClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Reload is refused while the editor is busy. Unsaved edits need confirmation before they
        // are discarded.
        if (DataContext is not JobEditorViewModel editor
            || editor.IsBusy)
        {
            return;
        }

        if (editor.IsDirty
            && !await JobDraftConfirmation.ShowAsync(
                this,
                "Discard your edits and reload the saved job?"))
        {
            return;
        }

        await editor.ReloadAsync();
    }

    private async void OnCancelEditClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not JobEditorViewModel editor
            || editor.IsBusy)
        {
            return;
        }

        if (editor.IsDirty
            && !await JobDraftConfirmation.ShowAsync(
                this,
                "Discard your edits and return to the saved job?"))
        {
            return;
        }

        // After leaving edit mode, the customer labels are reloaded for the saved job.
        editor.CancelEditing();
        await editor.LoadCustomerLabelsAsync();
    }
}
