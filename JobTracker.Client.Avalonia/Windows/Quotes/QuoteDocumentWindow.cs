/*
 * Builds a print and email preview for one quote revision by plugging a quote document view model
 * into the shared document preview window. CreateSource resolves services from the application
 * container and creates one view model. It then passes the preview source lambdas that read that
 * model when they are called, so caption, file name and email draft reflect whatever the last load
 * produced.
 */
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Services.Printing;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Enums.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Quotes;

/// <summary>
/// Reusable print/email document window for one quote revision.
/// </summary>
public static class QuoteDocumentWindow
{
    public static DocumentPreviewWindow Create(Guid organizationId, Guid quoteId, int? version)
        => DocumentPreviewWindow.Create(CreateSource(organizationId, quoteId, version), DesktopWindowKind.Quote, false);

    internal static DocumentPreviewSource CreateSource(Guid organizationId, Guid quoteId, int? version)
    {
        var services = AppBootstrapper.Services;
        var session = services.GetRequiredService<OrganizationSessionStore>();
        // One model instance is captured by every callback below, so each render reloads into this
        // same object.
        var model = new QuoteDocumentViewModel(
            services.GetRequiredService<Core.Services.Quotes.Interfaces.IQuotesClientService>(),
            services.GetRequiredService<Core.Services.Quotes.Interfaces.IQuoteTemplateClient>(),
            services.GetRequiredService<Core.Services.Organizations.Interfaces.IOrganizationImageClientService>(),
            session,
            organizationId,
            quoteId,
            version);

        // The file-name lambda turns reference Q-100 at version 3 into "Q-100-v3.pdf".
        return new DocumentPreviewSource(
            organizationId,
            "Quote preview",
            "printing.quotes.paper",
            () => model.CanPrint,
            () => $"{model.Document.Quote.QuoteReference} · Revision {model.Document.Quote.Version} · {model.Document.Quote.Status}",
            () => $"{model.Document.Quote.QuoteReference}-v{model.Document.Quote.Version}.pdf",
            async (paper, ct) =>
            {
                // A failed load becomes an exception carrying the model's error message, raised to
                // whoever invoked the render.
                if (!await model.LoadAsync(ct)) throw new InvalidOperationException(model.ErrorMessage);
                // When no template is loaded, the starter template is used instead.
                return SpreadsheetQuoteRenderer.Create(model.Template ?? QuoteTemplateBuilder.Starter(), model.Document, model.Logo, paper, ct);
            },
            () => DocumentEmailDraft.From(model.Document));
    }
}
