/*
 * Runs a merge of two customers. The user marks which fields should take the duplicate's value,
 * asks the server for a preview, then confirms the merge. ReviewAsync re-reads both customers and
 * stops on missing, archived or changed records. Otherwise it requests a preview and stores the
 * exact request sent, and ConfirmAsync replays that stored request with the preview token.
 * Swapping, toggling a field, any session change, a new connection generation or RefreshLiveAsync
 * all go through Invalidate, which bumps a version counter and drops the preview so late results
 * are ignored and confirming is disabled. RefreshState re-announces the computed properties and
 * command availability after each change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Customers;
using Microsoft.Extensions.Logging;
using JobTracker.Client.Core.Services.Networking;

namespace JobTracker.Client.Core.ViewModels.Customers;

public sealed partial class CustomerMergeViewModel : ObservableObject, IDisposable
{
    private readonly ICustomersClientService _customers;
    private readonly OrganizationSessionStore _session;
    private readonly ConnectionAccessState? _connection;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Unique per instance and handed unchanged to every field row this instance builds.
    /// </summary>
    private readonly string _groupPrefix = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Last connection generation seen; only a change in it invalidates the preview, while other
    /// connection changes just refresh state.
    /// </summary>
    private long _connectionGeneration;
    /// <summary>
    /// Bumped by Invalidate and by each review; a review keeps its result only if the number is
    /// unchanged when its awaits return.
    /// </summary>
    private int _version;
    private bool _disposed;
    /// <summary>
    /// The exact request that produced the current Preview. Confirm sends this rather than
    /// rebuilding from the rows, and it is cleared together with Preview.
    /// </summary>
    private PreviewCustomerMergeRequest? _reviewedSelection;

    public Guid OrganizationId { get; }

    [ObservableProperty] private CustomerDto _kept;
    [ObservableProperty] private CustomerDto _duplicate;
    [ObservableProperty] private CustomerMergePreviewDto? _preview;
    public ObservableCollection<CustomerMergeFieldViewModel> Fields { get; } = new();
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool HasPreview => Preview is not null;
    /// <summary>
    /// Both customers must still belong to the organization fixed at construction, that
    /// organization must be the selected one, and the snapshot must grant both view and merge. A
    /// missing selection or snapshot yields false.
    /// </summary>
    public bool CanAccess => !_disposed &&
                             Kept.OrganizationId == OrganizationId &&
                             Duplicate.OrganizationId == OrganizationId &&
                             _session.Selected?.OrganizationId == OrganizationId &&
                             _session.Selected.PermissionSnapshot?.Can("customers.view") == true &&
                             _session.Selected.PermissionSnapshot.Can("customers.merge");
    /// <summary>
    /// Choices are locked while a preview is shown, so Back or another invalidation is needed to
    /// edit them. A missing connection counts as writable. Two archived customers, or the same
    /// customer on both sides, block choosing.
    /// </summary>
    public bool CanChoose => CanAccess && !IsBusy && !HasPreview && _connection?.IsReadOnly != true &&
                             !Kept.IsArchived && !Duplicate.IsArchived && Kept.CustomerId != Duplicate.CustomerId;
    public bool CanConfirm => CanAccess && !IsBusy && HasPreview && _connection?.IsReadOnly != true;
    public event Action<CustomerDto>? Merged;

    /// <summary>
    /// With Jobs 5, OpenJobs 2, CompletedJobs 3, ArchivedJobs 0 and Quotes 1 this reads "5 job
    /// links: 2 open · 3 completed · 0 archived · 1 quote links".
    /// </summary>
    public string JobSummary => Preview is null ? string.Empty :
        $"{Preview.Jobs} job links: {Preview.OpenJobs} open · {Preview.CompletedJobs} completed · {Preview.ArchivedJobs} archived · {Preview.Quotes} quote links";
    /// <summary>
    /// The removed counts are appended only when positive. With 3 moved, 0 duplicates and 1 self
    /// link this gives "3 contact links moved · 1 links between these two customers removed".
    /// </summary>
    public string ContactSummary => Preview is null ? string.Empty :
        $"{Preview.ContactLinksMoved} contact links moved" +
        (Preview.DuplicateLinksRemoved > 0 ? $" · {Preview.DuplicateLinksRemoved} already linked" : string.Empty) +
        (Preview.SelfLinksRemoved > 0 ? $" · {Preview.SelfLinksRemoved} links between these two customers removed" : string.Empty);

    public CustomerMergeViewModel(ICustomersClientService customers, OrganizationSessionStore session, CustomerDto kept, CustomerDto duplicate, ConnectionAccessState? connection = null)
    {
        _customers = customers;
        _session = session;
        _kept = kept;
        _duplicate = duplicate;
        _connection = connection;
        // Taken from the kept customer only; a duplicate from another organization makes CanAccess
        // false instead of failing here.
        OrganizationId = kept.OrganizationId;
        _connectionGeneration = connection?.Generation ?? 0;
        _session.PropertyChanged += OnSessionChanged;
        if (connection is not null) connection.PropertyChanged += OnConnectionChanged;
        // Starts with no fields taken from the duplicate.
        RebuildFields([]);
    }

    partial void OnPreviewChanged(CustomerMergePreviewDto? value) => RefreshState();
    partial void OnIsBusyChanged(bool value) => RefreshState();

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private void Swap()
    {
        (Kept, Duplicate) = (Duplicate, Kept);
        // Choices are reset because they described the opposite direction.
        Invalidate();
        RebuildFields([]);
    }
    [RelayCommand]
    private void Back()
    {
        // While a request is running this does nothing.
        if (!IsBusy) Invalidate();
    }

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private async Task ReviewAsync()
    {
        // Rechecked because state may change between the command's availability check and its
        // execution.
        if (!CanChoose) return;
        // Captured before any await so the rows rebuilt with fresh data keep the user's choices.
        var selected = Fields.Where(field => field.UseDuplicate).Select(field => field.Field).ToList();
        var version = ++_version; var scope = _session.Selected;
        IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            var keptRead = _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = Kept.CustomerId }, _lifetime.Token);
            var duplicateRead = _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = Duplicate.CustomerId }, _lifetime.Token);
            // Both reads run at once. If either throws, the general catch below reports a
            // connection error.
            await Task.WhenAll(keptRead, duplicateRead);
            if (!Current(version, scope)) return;
            // Each read must succeed, return data, and echo the same organization and customer id.
            if (keptRead.Result is not { Success: true, Data: { } latestKept } ||
                duplicateRead.Result is not { Success: true, Data: { } latestDuplicate } ||
                latestKept.OrganizationId != OrganizationId || latestDuplicate.OrganizationId != OrganizationId ||
                latestKept.CustomerId != Kept.CustomerId || latestDuplicate.CustomerId != Duplicate.CustomerId)
            {
                ErrorMessage = "Both customers must be available before merging."; return;
            }

            // Compared before Kept and Duplicate are overwritten with the fresh records.
            var diverged = Kept.Revision != latestKept.Revision || Duplicate.Revision != latestDuplicate.Revision;
            Kept = latestKept; Duplicate = latestDuplicate; RebuildFields(selected);
            if (latestKept.IsArchived || latestDuplicate.IsArchived)
            {
                ErrorMessage = "A customer was archived or merged. Close this window and review the customer kept."; return;
            }
            if (diverged)
            {
                // No preview is requested. The next review compares against the revisions just
                // loaded, so it proceeds if nothing changes again.
                ErrorMessage = "Customer details changed. Review the current values and your choices, then review the merge again."; return;
            }
            // The expected revisions let the server reject the preview if either record changed
            // after this read.
            var selection = new PreviewCustomerMergeRequest
            {
                OrganizationId = OrganizationId, KeptCustomerId = Kept.CustomerId, DuplicateCustomerId = Duplicate.CustomerId,
                ExpectedKeptRevision = Kept.Revision, ExpectedDuplicateRevision = Duplicate.Revision, UseDuplicateFields = selected
            };
            var response = await _customers.PreviewMergeAsync(selection, _lifetime.Token);
            if (!Current(version, scope)) return;
            if (!response.Success || response.Data is not { } previewData)
            {
                ErrorMessage = response.ErrorMessage ?? "The merge preview could not be loaded."; return;
            }
            // Stored before Preview is set, because setting Preview triggers RefreshState and
            // enables Confirm.
            _reviewedSelection = selection;
            Preview = previewData;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { if (Current(version, scope)) ErrorMessage = "The preview could not be loaded. Check the connection and try again."; }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        if (!CanConfirm || Preview is not { } previewDto || _reviewedSelection is not { } selection) return;
        // No version is captured here; after the await only the session selection and CanAccess
        // are checked.
        var scope = _session.Selected; IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            // Each attempt gets a fresh operation id.
            var response = await _customers.MergeAsync(new MergeCustomersAction { OperationId = Guid.CreateVersion7(), Selection = selection, PreviewToken = previewDto.Token }, _lifetime.Token);
            // If the session moved or access was lost, the response is dropped silently, and the
            // finally block still invalidates.
            if (!ReferenceEquals(scope, _session.Selected) || !CanAccess) return;
            // Success counts only when the server returns the kept customer in this organization.
            if (response.Success && response.Data is { } merged && merged.CustomerId == selection.KeptCustomerId && merged.OrganizationId == OrganizationId)
                Merged?.Invoke(merged);
            else
                ErrorMessage = response.ErrorMessage ?? "The merge could not be confirmed. Review both customers before trying again.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { ErrorMessage = "The merge could not be confirmed. Reconnect and review the saved customers. Nothing has been queued."; }
        finally { Invalidate(); IsBusy = false; }
    }

    /// <summary>
    /// Completes synchronously. It discards any preview and asks the user to review again; after
    /// disposal it does nothing.
    /// </summary>
    public Task RefreshLiveAsync()
    {
        if (_disposed) return Task.CompletedTask;
        Invalidate();
        ErrorMessage = "Saved records changed or the connection recovered. Review the merge again before confirming.";
        return Task.CompletedTask;
    }
    /// <summary>
    /// A result is current when no invalidation or newer review happened, the same session
    /// selection object is active, and access still holds.
    /// </summary>
    private bool Current(int version, object? scope) => version == _version && ReferenceEquals(scope, _session.Selected) && CanAccess;
    private void RebuildFields(IReadOnlyCollection<CustomerMergeField> choices)
    {
        // Old rows are unhooked first so discarded rows cannot trigger Invalidate.
        foreach (var field in Fields) field.PropertyChanged -= OnFieldChanged;
        Fields.Clear();
        foreach (var field in Enum.GetValues<CustomerMergeField>())
        {
            // UseDuplicate is set in the initializer before the handler is attached, so restoring
            // choices does not invalidate the preview.
            var vm = new CustomerMergeFieldViewModel(field, Kept.Details, Duplicate.Details, _groupPrefix) { UseDuplicate = choices.Contains(field) };
            vm.PropertyChanged += OnFieldChanged;
            Fields.Add(vm);
        }
        RefreshState();
    }
    /// <summary>
    /// Only toggling a row's choice invalidates; other row property changes are ignored.
    /// </summary>
    private void OnFieldChanged(object? sender, PropertyChangedEventArgs args) { if (args.PropertyName == nameof(CustomerMergeFieldViewModel.UseDuplicate)) Invalidate(); }
    private void Invalidate() { _version++; _reviewedSelection = null; Preview = null; RefreshState(); }
    private void OnSessionChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Any session property change invalidates, not just a change of selected organization.
        Invalidate();
        if (!CanAccess) ErrorMessage = "You no longer have permission to merge these customers.";
    }
    private void OnConnectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        // This handler is attached only when a connection was supplied.
        if (_connectionGeneration != _connection!.Generation)
        {
            _connectionGeneration = _connection.Generation;
            Invalidate();
        }
        // Runs on every change because the read-only flag feeds CanChoose and CanConfirm.
        RefreshState();
    }
    private void RefreshState()
    {
        foreach (var name in new[] { nameof(CanAccess), nameof(CanChoose), nameof(CanConfirm), nameof(HasPreview), nameof(JobSummary), nameof(ContactSummary) })
            OnPropertyChanged(name);
        // Commands must be told explicitly, since their availability depends on computed
        // properties.
        SwapCommand.NotifyCanExecuteChanged();
        ReviewCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
    }
    public void Dispose()
    {
        // Repeated calls are ignored.
        if (_disposed) return;
        _disposed = true;
        _session.PropertyChanged -= OnSessionChanged;
        if (_connection is not null) _connection.PropertyChanged -= OnConnectionChanged;
        foreach (var field in Fields) field.PropertyChanged -= OnFieldChanged;
        // Cancelling ends pending requests; their OperationCanceledException is swallowed by the
        // filtered catch blocks.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
