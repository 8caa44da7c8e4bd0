/*
 * Coordinates one organization's customer screen: a search directory, the open customer editors,
 * row actions, and Xero contact CSV import and export. The organization id is fixed when the
 * object is built. Each async path saves the selected session object before it awaits and drops
 * the result if the selection has changed since. IsBusy blocks new actions while one runs and also
 * drives whether the Xero transfers are offered. Editors are kept in a list and matched by
 * customer id, and events hand editors, jobs and new-job requests to the view layer.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Enums;
using JobTracker.Client.Core.Enums.Customers;

namespace JobTracker.Client.Core.ViewModels.Customers;

public sealed partial class CustomersViewModel:ObservableObject
{
    private readonly ICustomersClientService               _customers;
    private readonly IJobsClientService                    _jobs;
    private readonly OrganizationSessionStore              _session;
    private readonly ConnectionAccessState?                _connectionAccess;
    /// <summary>
    /// Taken from the session at construction and never updated, so customers from any other
    /// organization fail CanRunRowAction.
    /// </summary>
    private readonly Guid                                  _organizationId;
    /// <summary>
    /// Editors tracked by this view model; OpenAsync reuses an entry with a matching CustomerId
    /// instead of adding a second one.
    /// </summary>
    private readonly List<CustomerEditorViewModel>          _editors;
       public event Action<CustomerDto>? NewJobRequested;
    /// <summary>
    /// Open needs only the shared checks. Every other action also needs permissions, and all but
    /// CreateJob are refused while this customer's open editor is busy or has unsaved edits.
    /// </summary>
    public bool CanRunRowAction(CustomerDto customer,CustomerRowAction action)
    {
        if(IsBusy || Directory.IsBusy || !Directory.CanView || customer.OrganizationId!=_organizationId)
            return false;

        if(action==CustomerRowAction.Open)
            return true;

        var editor=_editors.FirstOrDefault(item=>item.CustomerId==customer.CustomerId);
        var editorPending=editor?.IsBusy==true||editor?.IsDirty==true;

        // A missing selection or permission snapshot counts as not granted.
        bool Can(String key)=>_session.Selected?.PermissionSnapshot?.Can(key)==true;

        // Example: an archived, unmerged customer with "customers.restore" granted allows Restore,
        // while Edit, Archive and Merge all return false.
        return action switch
        {
            CustomerRowAction.Edit=>!editorPending&&!customer.IsArchived&&Can("customers.edit"),
            CustomerRowAction.CreateJob=>!customer.IsArchived&&Can("jobs.view")&&Can("jobs.create"),
            CustomerRowAction.Archive=>!editorPending&&!customer.IsArchived&&Can("customers.archive"),
            CustomerRowAction.Restore=>!editorPending&&customer.IsArchived&&!customer.IsMerged&&Can("customers.restore"),
            CustomerRowAction.Merge=>!editorPending&&!customer.IsArchived&&Can("customers.merge"),
            _=>false
        };
    }

    /// <summary>
    /// Checks the gate again, since the view state may have changed after the button was enabled.
    /// </summary>
    public async Task RunRowActionAsync(CustomerDto customer,CustomerRowAction action)
    {
        if(!CanRunRowAction(customer,action))
            return;

        if(action is CustomerRowAction.Open or CustomerRowAction.Edit or CustomerRowAction.Merge)
        {
            // OpenAsync can finish without an editor (error, changed scope), so the lookups below
            // may find nothing and skip the command.
            await OpenAsync(customer);
                        if(action==CustomerRowAction.Edit)
            {
                var edit=_editors.FirstOrDefault(item=>item.CustomerId==customer.CustomerId);
                if(edit?.CanStartEditing==true)
                    edit.BeginEditCommand.Execute(null);
            }
            if(action==CustomerRowAction.Merge)
            {
                var editor=_editors.FirstOrDefault(item=>item.CustomerId==customer.CustomerId);
                if(editor?.CanMerge==true)
                    editor.MergeCommand.Execute(null);
            }
            return;
        }

        // Saved so each later step can tell whether the user switched organization during an
        // await.
        var scope=_session.Selected;
        IsBusy=true;
        ErrorMessage=String.Empty;

        try
        {
            if(action==CustomerRowAction.CreateJob)
            {
                // Fetches the customer again to confirm it is still active, rather than trusting
                // the row that may be stale.
                var current=await _customers.GetAsync(new GetCustomerRequest
                    {OrganizationId=_organizationId,CustomerId=customer.CustomerId});

                if(!ReferenceEquals(scope,_session.Selected))
                    return;

                if(current is null||!current.Success||current.Data is null||current.Data.IsArchived)
                {
                    // The server's message is preferred; the fixed text covers an empty one.
                    ErrorMessage=String.IsNullOrWhiteSpace(current!.ErrorMessage)
                        ?"This customer is no longer available for new jobs."
                        :current.ErrorMessage;
                    return;
                }

                        // Permissions are read again after the await, and the event carries the
                        // freshly fetched data rather than the row.
                        var snapshot=_session.Selected?.PermissionSnapshot;
                if(snapshot?.Can("jobs.view")==true
                    &&snapshot.Can("jobs.create"))
                {
                    NewJobRequested?.Invoke(current.Data);
                }
                        return;
            }

            // Only Archive or Restore reach this point, so Archived is false for Restore. The
            // row's revision lets the service detect a customer changed since the row was loaded.
            var response=await _customers.SetArchivedAsync(new SetCustomerArchivedAction
            {
                OrganizationId=_organizationId,
                CustomerId=customer.CustomerId,
                ExpectedRevision=customer.Revision,
                Archived=action==CustomerRowAction.Archive
            });

            if(!ReferenceEquals(scope,_session.Selected))
                return;

            // On success, a refresh with no change event reloads the directory page and every open
            // editor.
            if(!response.Success)
                ErrorMessage=response.ErrorMessage??"The customer could not be updated.";
            else
                await RefreshLiveAsync();
        }
        catch
        {
            // Whether the server applied the change is unknown here, so the message asks the user
            // to review it, but only if still on the same organization.
            if(ReferenceEquals(scope,_session.Selected))
                ErrorMessage="The change could not be confirmed. Check the connection and review the customer.";
        }
        finally
        {
            IsBusy=false;
        }
    }


    public CustomersViewModel(
        ICustomersClientService       customers,
        IJobsClientService            jobs,
        OrganizationSessionStore      session,
        ConnectionAccessState?        connectionAccess=null)
    {
        _customers=customers;
        _jobs=jobs;
        _session=session;
        _connectionAccess=connectionAccess;
        _organizationId=_session.Selected?.OrganizationId??Guid.Empty;
        _editors=new List<CustomerEditorViewModel>();

        // The directory shares this view model's customer service and session.
        Directory=new CustomerSearchViewModel(_customers,_session);
        ErrorMessage=String.Empty;
        TransferMessage=String.Empty;
    }

    public CustomerSearchViewModel Directory{get;}

    public event Action<CustomerEditorViewModel>? EditorRequested;
    public event Action? EditorsClosed;
    public event Action<JobDto>? JobRequested;

    public bool HasUnsavedChanges=>_editors.Any(editor=>editor.IsDirty);

    /// <summary>
    /// Also counts editor operations, which is what stops a non-forced DiscardEditors.
    /// </summary>
    public bool HasPendingOperation=>IsBusy||_editors.Any(editor=>editor.IsBusy);

    public bool CanCreate=>Directory.CanView&&_session.Selected?.PermissionSnapshot?.Can("customers.create")==true;

    /// <summary>
    /// The Xero flags depend on IsBusy through CanTransfer, so they are re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImportXero))]
    [NotifyPropertyChangedFor(nameof(CanExportXero))]
    private bool _isBusy;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private string _transferMessage;

    [RelayCommand]
    private void NewCustomer()
    {
        if(!CanCreate)
            return;

        // An editor with no customer; the directory's RefreshAsync is handed to it as a delegate.
        Show(new CustomerEditorViewModel(_customers,_jobs,_session,Directory.RefreshAsync));
    }

    [RelayCommand]
    public async Task OpenAsync(CustomerDto? item)
    {
        if(item is null||IsBusy||!Directory.CanView)
            return;

        var existing=_editors.FirstOrDefault(editor=>editor.CustomerId==item.CustomerId);
        // An already open editor is raised again instead of being fetched a second time.
        if(existing!=null)
        {
            EditorRequested?.Invoke(existing);
            return;
        }

        IsBusy=true;
        ErrorMessage=String.Empty;

        // On a read-only connection the editor is built from the row data, with no fetch and no
        // related-data load.
        if(_connectionAccess?.IsReadOnly==true)
        {
            try
            {
                Show(new CustomerEditorViewModel(_customers,_jobs,_session,
                    Directory.RefreshAsync,item));
            }
            finally
            {
                IsBusy=false;
            }
            return;
        }

        var scope=_session.Selected;

        try
        {
            var response=await _customers.GetAsync(
                new GetCustomerRequest
                {
                    OrganizationId=_organizationId,
                    CustomerId=item.CustomerId
                });

            if(!ReferenceEquals(scope,_session.Selected))
                return;

            if(!response.Success||response.Data is null)
            {
                ErrorMessage=response.ErrorMessage??
                    "The customer could not be opened.";
                return;
            }

            var detail=new CustomerEditorViewModel(_customers,_jobs,_session,
                Directory.RefreshAsync,response.Data);

            // The editor is shown before its related data loads; IsBusy stays true until that load
            // ends, and a failure there still produces the open error.
            Show(detail);
            await detail.LoadRelatedAsync();
        }
        catch
        {
            ErrorMessage="The customer could not be opened. Check the connection and retry.";
        }
        finally
        {
            IsBusy=false;
        }
    }

    private void Show(CustomerEditorViewModel editor)
    {
        _editors.Add(editor);
        // Links to other customers go through OpenCommand, so they get the same reuse and fetch
        // path as row opens.
        editor.OpenCustomerRequested+=item=>OpenCommand.ExecuteAsync(item);
        editor.OpenJobRequested+=job=>JobRequested?.Invoke(job);
        EditorRequested?.Invoke(editor);
    }

    public void CloseEditor(CustomerEditorViewModel editor)
    {
        // Only stops tracking the editor; no event is raised and no other state changes.
        _editors.Remove(editor);
    }

    /// <summary>
    /// A change for another organization is ignored, and a null change refreshes everything.
    /// </summary>
    public async Task RefreshLiveAsync(WorkspaceChangedEvent? change=null)
    {
        if(change!=null&&change.OrganizationId!=Directory.OrganizationId)
            return;

        // Preference changes reload preferences and the current page but leave editors alone;
        // every other kind also refreshes each editor.
        if(change?.Kind is WorkspaceChangeKind.CustomerPreferences)
            await Directory.RefreshPreferencesAsync();

        await Directory.RefreshCurrentPageAsync();

        if(change?.Kind is not(WorkspaceChangeKind.CustomerPreferences))
        {
            // A copy is iterated so the loop is unaffected if the list changes during the awaits.
            foreach(var editor in _editors.ToArray())
                await editor.RefreshLiveAsync();
        }
    }

    public void DiscardEditors(Boolean force=false)
    {
        // Unless forced, does nothing while this view model or any editor is busy.
        if(!force&&HasPendingOperation)
            return;

        _editors.Clear();
        EditorsClosed?.Invoke();
    }

    /// <summary>
    /// Called after access changes: re-raises the computed permission properties and, if viewing is
    /// lost, discards editors even mid-operation.
    /// </summary>
    public void RefreshAccess()
    {
        Directory.RefreshState();
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CanImportXero));
        OnPropertyChanged(nameof(CanExportXero));

        foreach(var editor in _editors)
            editor.RefreshState();

        if(!Directory.CanView)
            DiscardEditors(true);
    }

    /// <summary>
    /// Importing also needs create permission, since it can add new customers; exporting needs only
    /// its own permission.
    /// </summary>
    public Boolean CanImportXero=>CanCreate&&CanTransfer("customers.import");
    public Boolean CanExportXero=>CanTransfer("customers.export");

    private Boolean CanTransfer(String permission)
    {
        // A missing connection state counts as writable.
        return Directory.CanView
            &&!IsBusy
            &&(_connectionAccess?.CanWrite ?? true)
            &&_session.Selected?.PermissionSnapshot?.Can(permission)==true;
    }

    /// <summary>
    /// Returns the export data, or null with ErrorMessage set or left empty.
    /// </summary>
    public async Task<XeroContactExportDto?> ExportXeroAsync(bool includePeople)
    {
        if(!CanExportXero)
            return null;

        IsBusy=true;
        ErrorMessage=String.Empty;
        TransferMessage=String.Empty;

        try
        {
            var response=await _customers.ExportXeroAsync(
                new ExportXeroContactsRequest
                {
                    OrganizationId=_organizationId,
                    IncludeAdditionalPeople=includePeople
                });

            // If access was lost during the call, null is returned with no message.
            if(!Directory.CanView||_session.Selected?.PermissionSnapshot?.Can("customers.export")!=true)
                return null;

            if(response.Success&&response.Data is not null)
                return response.Data;

            ErrorMessage=response.ErrorMessage??"The customers could not be exported.";
        }
        catch
        {
            TransferError("The customers could not be exported. Check the connection and try again.");
        }
        finally
        {
            IsBusy=false;
        }
        return null;
    }

    /// <summary>
    /// When preview is true, the request sets PreviewOnly and the result is returned without
    /// refreshing the page or setting a summary; reviewedNewRows is copied into an array for the
    /// request.
    /// </summary>
    public async Task<XeroContactImportResultDto?> ImportXeroAsync(string csv,bool preview,
        IReadOnlyList<long>? reviewedNewRows=null)
    {
        if(!CanImportXero)
            return null;

        IsBusy=true;
        ErrorMessage=String.Empty;
        TransferMessage=String.Empty;

        try
        {
            var response=await _customers.ImportXeroAsync(
                new ImportXeroContactsAction
                {
                    OrganizationId=_organizationId,
                    Csv=csv,
                    PreviewOnly=preview,
                    ReviewedNewRows=reviewedNewRows?.ToArray()
                });

            // If access was lost during the call, null is returned with no message.
            if(!Directory.CanView||_session.Selected?.PermissionSnapshot?.Can("customers.import")!=true)
                return null;

            if(!response.Success||response.Data is null)
            {
                ErrorMessage=response.ErrorMessage??"The customer import could not be completed.";
                return null;
            }
            if(!preview)
            {
                // The page is reloaded only when new contacts were actually added.
                if(response.Data.NewContacts>0)
                    await Directory.RefreshCurrentPageAsync();

                // N0 adds group separators and drops decimals, so 1200 new contacts shows
                // "Imported 1,200." in a culture that uses commas.
                TransferMessage=$"Imported {response.Data.NewContacts:N0}. "
                    +$"Already in JobTracker {response.Data.ExistingContacts:N0}. "
                    +$"For review {response.Data.Review.Count:N0}.";
            }
            return response.Data;
        }
        catch
        {
            // The import may have partly applied, so the user is told how to check rather than to
            // retry blindly.
            TransferError("The import could not be confirmed. Reopen the same file to check which customers are present.");
        }
        finally
        {
            IsBusy=false;
        }
        return null;
    }

    /// <summary>
    /// Clears any earlier summary so a success message and an error never show together.
    /// </summary>
    public void TransferError(String message)
    {
        TransferMessage=String.Empty;
        ErrorMessage=message;
    }
}
