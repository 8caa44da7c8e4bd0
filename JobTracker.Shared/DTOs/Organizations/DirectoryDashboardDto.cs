/*
 * Carries one organization's dashboard counts: active and archived customers, and quote and
 * invoice totals keyed by status.
 */
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Shared.DTOs.Organizations;

public sealed record DirectoryDashboardDto
{
    public Guid OrganizationId { get; init; }
    /// <summary>
    /// All counts and maps are nullable, so a null value stays distinct from zero or empty.
    /// </summary>
    public long? ActiveCustomers { get; init; }
    public long? ArchivedCustomers { get; init; }
    public Dictionary<QuoteStatus, long>? Quotes { get; init; }
    public Dictionary<InvoiceStatus, long>? Invoices { get; init; }
}
