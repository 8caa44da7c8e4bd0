/*
 * Bundles a quote with its document date, company contact details, logo and template versions, and
 * the tax basis used to display prices.
 */
using JobTracker.Shared.Enums.Inventory;

namespace JobTracker.Shared.DTOs.Quotes;

public sealed record QuoteDocumentDto {
    public DateTime DocumentDateUtc { get; init; }

    /// <summary>
    /// Defaults to an empty quote rather than null.
    /// </summary>
    public QuoteDto Quote { get; init; } = new();

    public string CompanyName { get; init; } = string.Empty;

    public string? CompanyAddress { get; init; }

    public string? CompanyPhone { get; init; }

    public string? CompanyEmail { get; init; }

    public string? CompanyWebsite { get; init; }

    public string? DocumentLogoVersion { get; init; }

    public PriceTaxBasis DisplayTaxBasis { get; init; }

    public string? TemplateVersion { get; init; }
}
