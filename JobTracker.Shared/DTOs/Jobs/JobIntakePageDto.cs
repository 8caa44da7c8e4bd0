/*
 * Wraps one page of intake entries with a flag for further pages and a pending intake count.
 */
using System.Collections.Generic;
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobIntakePageDto
{
    public IReadOnlyList<JobIntakeDto> Items { get; init; } = Array.Empty<JobIntakeDto>();

    public bool HasMore { get; init; }

    /// <summary>
    /// Defaults to 1, so page numbering starts at one when not set.
    /// </summary>
    public int PageNumber { get; init; } = 1;

    public long PendingIntakeCount { get; init; }
}
