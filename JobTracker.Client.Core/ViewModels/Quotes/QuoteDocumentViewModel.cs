/*
 * Loads one saved quote's document, plus its optional template bytes and optional logo, for
 * printing under the currently selected organization session. LoadAsync runs in a fixed order:
 * document, then template, then logo. After each await it rechecks that the caller has not
 * cancelled, that the same session selection is still active and that both quote permissions still
 * hold. Document, Template and Logo are published only when every step gets through. IsBusy keeps
 * two loads from overlapping.
 */
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Printing.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Quotes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Quotes;

/// <summary>Loads a saved quote document for printing.</summary>
public sealed partial class QuoteDocumentViewModel : ObservableObject
{
    private readonly IQuotesClientService _quotes;
    private readonly IQuoteTemplateClient _templates;
    private readonly IOrganizationImageClientService _images;
    private readonly OrganizationSessionStore _session;
    private readonly Guid _quoteId;
    /// <summary>
    /// Passed unchanged as the request's Version, and null when the constructor was given none.
    /// </summary>
    private readonly int? _version;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage;

    public QuoteDocumentViewModel(
        IQuotesClientService quotes,
        IQuoteTemplateClient templates,
        IOrganizationImageClientService images,
        OrganizationSessionStore session,
        Guid organizationId,
        Guid quoteId,
        int? version = null)
    {
        _quotes = quotes;
        _templates = templates;
        _images = images;
        _session = session;
        OrganizationId = organizationId;
        _quoteId = quoteId;
        _version = version;
        _errorMessage = string.Empty;
    }

    public Guid OrganizationId { get; }
    /// <summary>
    /// These three setters raise no change notification, so callers read the values after LoadAsync
    /// returns true.
    /// </summary>
    public QuoteDocumentDto? Document { get; private set; }
    public byte[]? Template { get; private set; }
    public byte[]? Logo { get; private set; }

    /// <summary>
    /// Requires the selected session to belong to this organization and its snapshot to grant both
    /// permissions; a missing snapshot counts as denied.
    /// </summary>
    public bool CanPrint => _session.Selected?.OrganizationId == OrganizationId
                            && (_session.Selected.PermissionSnapshot?.Can("quotes.view") ?? false)
                            && (_session.Selected.PermissionSnapshot?.Can("quotes.print") ?? false);

    public async Task<bool> LoadAsync(CancellationToken ct = default)
    {
        // Refuses without touching ErrorMessage when printing is not allowed or a load is already
        // running.
        if (!CanPrint || IsBusy) return false;
        // Keeps the selection object so ValidScope can detect, by reference, a switch of
        // organization during any await.
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var response = await _quotes.GetDocumentAsync(new GetQuoteDocumentRequest
            {
                OrganizationId = OrganizationId,
                QuoteId = _quoteId,
                Version = _version
            }, ct);
            if (!ValidScope()) return false;
            // Also rejects a document whose quote or organization id differs from the ones
            // requested.
            if (response is null || !response.Success || response.Data is not { } document
                || document.Quote.QuoteId != _quoteId || document.Quote.OrganizationId != OrganizationId)
            {
                ErrorMessage = response!.ErrorMessage ?? "The saved quote could not be loaded.";
                return false;
            }

            // The template is fetched only when the document names a template version; otherwise
            // it stays null.
            var template = document.TemplateVersion is null ? null : await _templates.DownloadAsync(
                OrganizationId, document.TemplateVersion, true, ct);
            if (!ValidScope()) return false;

            byte[]? logo = null;
            if (document.DocumentLogoVersion is { } logoVersion)
            {
                var logoResult = await _images.DownloadQuoteLogoAsync(OrganizationId, logoVersion, ct);
                if (!ValidScope()) return false;
                // A failed logo download is not an error: Logo simply stays null.
                if (logoResult.Success) logo = logoResult.Bytes;
            }

            // Assigned only at the very end, so a failed or abandoned load leaves the earlier
            // values in place.
            Document = document;
            Template = template;
            Logo = logo;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch { ErrorMessage = "The quote could not be prepared. Check the connection and try again."; return false; }
        finally { IsBusy = false; }

        bool ValidScope() => !ct.IsCancellationRequested && ReferenceEquals(scope, _session.Selected) && CanPrint;
    }
}
