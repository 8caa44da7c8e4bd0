/*
 * Manages one organisation's document template of a given kind. It loads the saved template state
 * and file bytes, validates and stages a replacement file as an unsaved preview, and then saves it
 * or restores the default. Access requires the session's selected organisation to match the one
 * captured at construction, plus its permission snapshot and subscription. A request counter lets
 * each async load or save drop its result if a newer request has started or viewing is no longer
 * allowed. Stage records the saved version its preview was based on, so a later load can warn when
 * the saved template changed underneath it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Printing.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Printing;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>Job-card template state for an organisation, including unsaved print preview.</summary>
public sealed partial class DocumentTemplateSettingsViewModel : ObservableObject
{
    private readonly IDocumentTemplateClient _templates;
    private readonly OrganizationSessionStore _session;
    private DocumentTemplateDto _state = new();
    /// <summary>
    /// Saved version at the moment a file was staged; it is sent as the expected version when that
    /// file is saved.
    /// </summary>
    private string? _expectedVersion;
    /// <summary>
    /// Incremented by each load, each save and each loss of access; async work compares its
    /// captured value with this to detect that it is stale.
    /// </summary>
    private int _request;
    /// <summary>
    /// Set only by a successful load; CanChange stays false until then.
    /// </summary>
    private bool _loaded;
    public DocumentTemplateSettingsViewModel(
        IDocumentTemplateClient templates, OrganizationSessionStore session,
        DocumentTemplateKind kind = DocumentTemplateKind.JobCard)
    {
        _templates = templates; _session = session;
        Kind = kind;
        // Captured once; with no selection it is Guid.Empty and CanView stays false.
        OrganizationId = _session.Selected?.OrganizationId ?? Guid.Empty;
    }
    public DocumentTemplateKind Kind { get; }
    public string Heading => Kind is DocumentTemplateKind.Quote ? "Quote template"
        : Kind is DocumentTemplateKind.Invoice ? "Invoice template"
        : Kind is DocumentTemplateKind.Receipt ? "Receipt template"
        : "Job card template";
    public Guid OrganizationId { get; }
    public byte[]? PendingBytes { get; private set; }
    public byte[]? CurrentBytes { get; private set; }
    public bool HasPending => PendingBytes is not null;
    public bool HasCustom => _state.Version is not null;
    [ObservableProperty] private string _currentName = "Default template";
    [ObservableProperty] private string _pendingName = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _message = string.Empty;
    /// <summary>
    /// CanChange and CanApply are computed properties that depend on IsBusy, so their change
    /// notifications have to be raised here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    { OnPropertyChanged(nameof(CanChange)); OnPropertyChanged(nameof(CanApply)); }
    public bool CanView =>
        _session.Selected?.OrganizationId == OrganizationId
        && _session.Selected.PermissionSnapshot?.Can("organisation.details.view") == true;
    /// <summary>
    /// Receipts share the invoices feature key with invoices; job cards use jobs.
    /// </summary>
    private string Feature => Kind is DocumentTemplateKind.Quote ? "quotes"
        : Kind is DocumentTemplateKind.Invoice or DocumentTemplateKind.Receipt ? "invoices" : "jobs";
    /// <summary>
    /// The subscription test uses != false, so a missing subscription passes; only a subscription
    /// that lacks the feature blocks editing.
    /// </summary>
    public bool CanChange => _loaded && CanView && !IsBusy
        && _session.Selected?.PermissionSnapshot?.Can("organisation.details.edit") == true
        && _session.Selected.Subscription?.EditableFeatures.Contains(Feature) != false;
    public bool CanApply => CanChange && HasPending;
    public void RefreshAccess()
    {
        // Bumping the counter orphans any load or save in flight, whose finally then skips
        // clearing IsBusy, so it is cleared directly here.
        if (!CanView) { _request++; PendingBytes = CurrentBytes = null; _loaded = false; IsBusy = false; }
        OnPropertyChanged(nameof(CanView)); OnPropertyChanged(nameof(CanChange));
        OnPropertyChanged(nameof(CanApply)); OnPropertyChanged(nameof(HasPending));
    }
    public async Task LoadAsync()
    {
        if (!CanView) return;
        var request = ++_request;
        IsBusy = true;
        try
        {
            var state = await _templates.GetAsync(OrganizationId);
            // Rechecked after every await: a newer request or lost access discards this result.
            if (request != _request || !CanView) return;
            // A null version means no custom template is saved, so nothing is downloaded and
            // CurrentBytes becomes null.
            var bytes = state.Version is null
                ? null : await _templates.DownloadAsync(OrganizationId, state.Version, false);
            if (request != _request || !CanView) return;
            _state = state;
            CurrentBytes = bytes;
            CurrentName = state.FileName ?? "Default template"; _loaded = true;
            // Example: a file staged while the saved version was A, followed by a reload returning
            // B, keeps the preview and shows the warning.
            Message = HasPending && _expectedVersion != state.Version
                ? "The saved template changed. Your preview is kept; cancel it to use the latest version." : string.Empty;
            OnPropertyChanged(nameof(HasCustom));
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        { if (request == _request && CanView) Message = exception.Message; }
        finally { if (request == _request) IsBusy = false; }
    }
    public void Stage(string name, byte[] bytes)
    {
        if (!CanChange) return;
        // The validator is chosen by kind, with job cards as the fallback; a validation message is
        // thrown rather than staged.
        var error = Kind switch {
            DocumentTemplateKind.Quote => QuoteTemplateFormat.Validate(bytes),
            DocumentTemplateKind.Invoice => InvoiceTemplateFormat.Validate(bytes),
            DocumentTemplateKind.Receipt => ReceiptTemplateFormat.Validate(bytes),
            _ => JobCardTemplateFormat.Validate(bytes) }; if (error is not null) throw new InvalidOperationException(error);
        // The bytes are copied so later changes to the caller's array cannot alter the preview.
        PendingBytes = [.. bytes]; PendingName = name; _expectedVersion = _state.Version;
        Message = string.Empty; OnPropertyChanged(nameof(HasPending)); OnPropertyChanged(nameof(CanApply));
    }
    public void Discard()
    { PendingBytes = null; PendingName = string.Empty; Message = string.Empty;
      OnPropertyChanged(nameof(HasPending)); OnPropertyChanged(nameof(CanApply)); }
    public async Task ApplyAsync(bool useDefault = false)
    {
        // Restoring the default needs no pending file; a normal save does.
        if (!CanChange || (!useDefault && !HasPending)) return;
        var request = ++_request; IsBusy = true; Message = string.Empty;
        try
        {
            var bytes = useDefault ? null : PendingBytes;
            // Restoring the default sends the current saved version; an upload sends the version
            // captured when the file was staged.
            var state = await _templates.SaveAsync(OrganizationId, useDefault ? _state.Version : _expectedVersion,
                useDefault ? null : PendingName, bytes);
            if (request != _request || !CanView) return;
            // CurrentBytes becomes the uploaded file, or null after a default restore; Discard
            // then clears the preview.
            _state = state; CurrentBytes = bytes;
            CurrentName = state.FileName ?? "Default template"; Discard();
            Message = useDefault ? "Default template restored." : "Template saved for this organisation.";
            OnPropertyChanged(nameof(HasCustom));
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        { if (request == _request && CanView) Message = exception.Message; }
        finally { if (request == _request) IsBusy = false; }
    }
}
