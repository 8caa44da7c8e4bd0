using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
/// Fulfillment view of the accepted quote backing a job: each priced,
/// inventory-tracked line carries how much is required versus how much stock has been
/// recorded as used against it, so a job is fulfilled only when every such line is settled.
/// </summary>
public sealed class JobStockRequirementsDto
{
    /// <summary>Stock lines of the accepted quote, in line order.</summary>
    public IReadOnlyList<QuoteStockRequirementDto> Items { get; init; } = Array.Empty<QuoteStockRequirementDto>();
}
