/*
 * Opens invoice editor windows and guides a user from a quote or completed work record to a
 * prepared invoice. ShowAsync checks the selected organization and its invoices.view permission,
 * brings forward an open window for a saved invoice, and otherwise builds an
 * InvoiceEditorViewModel from the app's service provider. RaiseAsync loads and checks a quote,
 * confirms draft or already-invoiced versions with the user, then asks the invoice service to
 * prepare an invoice, repeating until no completion quote choice is needed. The prepared preview
 * goes either to a new editor window or to a composer that is already open, and the caller gets an
 * error message string or null.
 */
using Avalonia.Controls;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Invoices;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Invoices;

internal static class InvoiceWindows
{
    /// <summary>
    /// Resolves to the dialog's yes/no answer; the version number only appears in the message text.
    /// </summary>
    public static Task<bool> ConfirmDetachSourceAsync(Window owner, int version) =>
        ConfirmationDialog.ShowAsync(owner, "Detach source quote", $"Detach quote version {version}? The invoice keeps its current charges and this version can be invoiced again.", "Detach source", "Cancel");

    public static async Task ShowAsync(Window owner, Guid org, InvoiceDto? invoice, InvoiceOriginDto? source = null, InvoiceDto? preview = null)
    {
        IServiceProvider services = AppBootstrapper.Services;
        OrganizationSessionStore organizations = services.GetRequiredService<OrganizationSessionStore>();
        // Returns without opening anything when the requested organization is not the selected one
        // or the session lacks invoices.view.
        if (organizations.Selected?.OrganizationId != org || organizations.Selected.PermissionSnapshot?.Can("invoices.view") != true) return;
        // For a saved invoice, an open window for the same invoice id is activated instead of
        // opening a second one.
        if (invoice is not null && RecordWindows.Activate(org, "invoices.view", invoice.InvoiceId, out _)) return;
        InvoiceEditorViewModel model = new(
            services.GetRequiredService<IInvoicesClientService>(), services.GetRequiredService<IInventoryClientService>(),
            services.GetRequiredService<ICustomersClientService>(), organizations,
            services.GetRequiredService<ConnectionAccessState>(), invoice);
        // The source review runs only when both the origin and the preview are given; with just
        // one, the editor opens without it.
        if (source is not null && preview is not null) model.ReviewSource(source, preview);
        await RecordWindows.ShowAsync(owner, org, "invoices.view", model.InvoiceId, new InvoiceEditorWindow(model));
    }

    /// <summary>Prepares and opens an invoice for a quote or completed work record.</summary>
    public static async Task<string?> RaiseAsync(Window owner, InvoiceSource source, InvoiceEditorViewModel? composer = null)
    {
        // Any exception in this flow is caught and turned into a generic message, so callers only
        // deal with a string or null.
        try
        {
            IServiceProvider services = AppBootstrapper.Services;
            QuoteDraftChoice draftChoice = QuoteDraftChoice.None;
            if (source.Kind == InvoiceLinkKind.Quote)
            {
                CommandResponse<QuoteDto?> quoteResponse = await services.GetRequiredService<IQuotesClientService>().GetAsync(new GetQuoteRequest
                {
                    OrganizationId = source.OrganizationId,
                    QuoteId = source.RecordId
                });
                // The pattern checks Success and binds non-null Data in one step; a failure with
                // no error message gets a fallback text.
                if (quoteResponse is not { Success: true, Data: { } quote }) return quoteResponse.ErrorMessage ?? "The quote could not be loaded.";
                // A revision mismatch means the caller's copy of the quote is stale, so no invoice
                // is prepared from it.
                if (quote.Revision != source.Revision) return "The quote changed. Refresh it before creating an invoice.";
                QuoteVersionDto? sourceVersion = InvoiceRules.SelectSource(quote.Versions, source.QuoteVersion, quote.CheckedAtUtc);
                // A null result from SelectSource ends the flow with a message instead of an
                // exception.
                if (sourceVersion is null) return "Choose an accepted or unexpired issued quote version before creating an invoice.";
                int selectedVersion = sourceVersion.Version;
                // Rewrites the source so the chosen version, which may differ from the one
                // requested, is the one carried into the origin.
                source = source with { QuoteVersion = selectedVersion };
                QuoteVersionDto? activeElsewhere = quote.Versions.FirstOrDefault(v => v.Version != selectedVersion && v.ActiveInvoiceNumber is not null);
                // The warning is built only when the chosen version has no active invoice but
                // another version does; otherwise it stays empty, so TrimEnd below removes the
                // trailing space and the Length check skips the extra prompt.
                string activeConsequence = sourceVersion.ActiveInvoiceNumber is null && activeElsewhere is not null
                    ? $"Version {activeElsewhere.Version} already has invoice {activeElsewhere.ActiveInvoiceReference}. That invoice will stay active."
                    : string.Empty;
                if (quote.Status == QuoteStatus.Draft)
                {
                    // Without quotes.edit, null is passed as the label for the third choice.
                    bool canDiscardDraft = services.GetRequiredService<OrganizationSessionStore>().Selected?.PermissionSnapshot?.Can("quotes.edit") == true;
                    ConfirmationChoice draft = await ConfirmationDialog.ChooseAsync(owner, "Invoice a quote version", $"This quote has draft version {quote.Version}. Use version {selectedVersion} for the invoice? {activeConsequence}".TrimEnd(),
                        "Keep draft", "Cancel", canDiscardDraft ? $"Discard draft v{quote.Version}" : null);
                    // None counts as cancel; Additional, the discard choice, maps to Discard and
                    // any other choice maps to Keep.
                    if (draft == ConfirmationChoice.None) return null;
                    draftChoice = draft == ConfirmationChoice.Additional ? QuoteDraftChoice.Discard : QuoteDraftChoice.Keep;
                }
                else if (activeConsequence.Length > 0 && !await ConfirmationDialog.ShowAsync(owner, "Create another invoice", $"{activeConsequence} Create an invoice for version {selectedVersion} as well?",
                    "Create invoice", "Cancel")) return null;
            }

            InvoiceOriginDto origin = new(source.Kind, source.RecordId, source.Revision, source.QuoteVersion, draftChoice, source.CompletionId);
            IInvoicesClientService invoices = services.GetRequiredService<IInvoicesClientService>();
            // Each pass prepares an invoice; when the preview asks for a completion quote, the
            // user picks one, the origin gains CompletionId and CompletionQuoteId, and preparation
            // runs again.
            while (true)
            {
                CommandResponse<InvoiceDto?> prepared = await invoices.PrepareAsync(new PrepareInvoiceRequest { OrganizationId = source.OrganizationId, Source = origin });
                if (prepared is not { Success: true, Data: { } preview }) return prepared.ErrorMessage ?? "Could not load the invoice details.";
                // A preview with Revision above zero is treated as an existing invoice: it opens
                // as that invoice when there is no composer, and returns a message when a composer
                // is present.
                if (!preview.ChooseCompletionQuote) { if (composer is null) await ShowAsync(owner, source.OrganizationId, preview.Revision > 0 ? preview : null, origin, preview); else { if (preview.Revision > 0) return $"This work already has invoice {preview.InvoiceReference}. Open it from the invoices list."; composer.ReviewSource(origin, preview); } return null; }
                InvoiceLinkDto? quote = await DocumentLinkPickerWindow.ForCompletionQuotes(preview.Links).ShowDialog<InvoiceLinkDto?>(owner);
                // Closing the picker without a choice cancels the whole raise and returns null.
                if (quote is null) return null;
                origin = origin with { CompletionId = preview.CompletionId, CompletionQuoteId = quote.RecordId };
            }
        }
        catch { return "The invoice could not be opened. Try opening it again."; }
    }
}
