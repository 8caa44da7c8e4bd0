/*
 * Adds a tax number and an optional customer name to the shared sales-document details.
 */
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Quotes;

public sealed record QuoteDetailsDto : SalesDocumentDetailsDto {
    public string TaxNumber { get; init; } = string.Empty;

    /// <summary>
    /// Left out of the JSON output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomerName { get; init; }
}
