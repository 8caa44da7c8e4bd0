/*
 * Builds preview sources for invoices, credit notes and receipts and opens them in a detached
 * preview window. CreateSource resolves the session store and invoice client once, then hands the
 * preview window delegates that share one captured document variable. The render delegate fetches
 * the invoice, downloads its template and logo, checks access again, and only then stores the
 * result so the title, file name and email draft can read it. Access is tested through Allowed
 * before use and again after each round of downloads.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Services.Printing;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Printing.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Invoices;

/// <summary>Opens invoice and receipt previews through the shared authorised document pipeline.</summary>
internal static class InvoiceDocumentWindow
{
    /// <summary>
    /// Creates a detached invoice or receipt preview window.
    /// </summary>
    public static DocumentPreviewWindow Create(
        Guid org,
        Guid id,
        InvoiceDocumentKind kind = InvoiceDocumentKind.Invoice,
        bool printOnOpen = false) =>
        DocumentPreviewWindow.Create(CreateSource(org, id, kind), DesktopWindowKind.InvoicePreview, printOnOpen);

    internal static DocumentPreviewSource CreateSource(
        Guid org,
        Guid id,
        InvoiceDocumentKind kind = InvoiceDocumentKind.Invoice)
    {
        var services   = AppBootstrapper.Services;
        var session    = services.GetRequiredService<OrganizationSessionStore>();
        var client     = services.GetRequiredService<IInvoicesClientService>();
        InvoiceDto? document = null;

        // True only while the selected organisation is the requested one and its permission
        // snapshot grants both view and print; a missing selection or snapshot yields false.
        bool Allowed()
        {
            var company = session.Selected;

            return
                company?.OrganizationId == org &&
                (company.PermissionSnapshot?.Can("invoices.view") ?? false) &&
                company.PermissionSnapshot.Can("invoices.print");
        }

        var title = kind switch
        {
            InvoiceDocumentKind.CreditNote => "Credit note",
            InvoiceDocumentKind.Receipt => "Receipt",
            _ => "Invoice"
        };
        var suffix = kind switch
        {
            InvoiceDocumentKind.CreditNote => "-credit",
            InvoiceDocumentKind.Receipt => "-receipt",
            _ => ""
        };

        // Receipts use their own paper setting key; credit notes share the invoice key. Until a
        // render succeeds, the title and file name delegates see a null document, so the reference
        // part is empty.
        return new DocumentPreviewSource(
            org,
            $"{title} preview",
            kind == InvoiceDocumentKind.Receipt
                ? "printing.receipts.paper"
                : "printing.invoices.paper",
            Allowed,
            () => $"{title} · {document?.InvoiceReference}",
            () => document?.InvoiceReference + suffix + ".pdf",
            async (paper, ct) =>
            {
                CommandResponse<InvoiceDto> response = await client.GetDocumentAsync(
                    new GetInvoiceDocumentRequest
                    {
                        OrganizationId = org, InvoiceId = id, Receipt = kind == InvoiceDocumentKind.Receipt
                    },
                    ct);

                // The response must describe the exact invoice and organisation that were
                // requested, or rendering stops; the server's error message is used when there is
                // one.
                if (!Allowed() || response is null || !response.Success ||
                    response.Data is not { } saved || saved.InvoiceId != id || saved.OrganizationId != org)
                    throw new InvalidOperationException(response?.ErrorMessage ?? "The invoice is unavailable.");

                byte[]? template = null;

                // Only receipts use the receipt template, and only Invoice kind uses the invoice
                // template, so credit notes always render with a null template.
                if (saved.TemplateVersion is { } version && kind == InvoiceDocumentKind.Receipt)
                {
                    IReceiptTemplateClient receiptTemplates =
                        services.GetRequiredService<IReceiptTemplateClient>();

                    template = await receiptTemplates.DownloadAsync(
                        org,
                        version,
                        forPrinting: true,
                        ct);
                }

                if (saved.TemplateVersion is { } companyVersion && kind == InvoiceDocumentKind.Invoice)
                {
                    IInvoiceTemplateClient builtInTemplates =
                        services.GetRequiredService<IInvoiceTemplateClient>();

                    template = await builtInTemplates.DownloadAsync(
                        org,
                        companyVersion,
                        forPrinting: true,
                        ct);
                }

                byte[]? logo = null;

                // A failed logo download is not an error; the logo simply stays null.
                if (saved.DocumentLogoVersion is { } logoVersion)
                {
                    var images = services.GetRequiredService<IOrganizationImageClientService>();

                    var logoResult = await images.DownloadInvoiceLogoAsync(
                        org,
                        logoVersion,
                        ct);

                    if (logoResult.Success)
                        logo = logoResult.Bytes;
                }

                // Checked again because the selected organisation or its permissions may have
                // changed during the awaited downloads.
                if (!Allowed())
                    throw new InvalidOperationException("Invoice printing is unavailable.");

                // Stored only after every check passes, so the title, file name and email
                // delegates never expose a document that was refused.
                document = saved;

                // For a receipt with reference INV-12, the file name becomes INV-12-receipt.pdf.
                return kind == InvoiceDocumentKind.Receipt
                    ? InvoiceRenderer.CreateReceipt(saved, paper, ct, template, logo)
                    : InvoiceRenderer.Create(saved, kind == InvoiceDocumentKind.CreditNote, paper, ct, template,
                        logo);
            },
            kind == InvoiceDocumentKind.Invoice ? () => DocumentEmailDraft.From(document!) : null);
    }
}
