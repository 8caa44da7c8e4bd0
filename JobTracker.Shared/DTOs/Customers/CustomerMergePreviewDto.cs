/*
 * Describes a proposed merge of a duplicate customer into a kept one: both records, the resulting
 * details, quote and job counts, link changes, and a token.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerMergePreviewDto
{
    public CustomerDto KeptCustomer { get; init; } = new();
    public CustomerDto Duplicate { get; init; } = new();
    public CustomerDetailsDto Result { get; init; } = new();
    public int Quotes { get; init; }
    public int OpenJobs { get; init; }
    public int CompletedJobs { get; init; }
    public int ArchivedJobs { get; init; }
    /// <summary>
    /// This total is computed rather than stored; for example, 2 open, 3 completed and 1 archived
    /// gives 6.
    /// </summary>
    public int Jobs => OpenJobs + CompletedJobs + ArchivedJobs;
    public int ContactLinksMoved { get; init; }
    public int DuplicateLinksRemoved { get; init; }
    public int SelfLinksRemoved { get; init; }
    public string Token { get; init; } = string.Empty;
}
