/*
 * Represents a job with its ids, number, assignment, details, status, archive flag, audit fields
 * and a revision counter.
 */
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Numbering;
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobDto
{
    public Guid JobId { get; init; }

    public Guid OrganizationId { get; init; }

    public string JobNumber { get; init; } = string.Empty;

    /// <summary>
    /// Computed from JobNumber by DocumentNumbers.JobReference on each read and excluded from JSON,
    /// so it is neither written nor read during serialization.
    /// </summary>
    [JsonIgnore]
    public string JobReference => DocumentNumbers.JobReference(JobNumber);

    public Guid? AssignedToAccountId { get; init; }

    public string? AssignedToName { get; init; }

    public JobDetailsDto Details { get; init; } = new();

    /// <summary>
    /// Initialised to an empty array, so it is never null unless set to null.
    /// </summary>
    public IReadOnlyList<Guid> AccountedItemIds { get; init; } = Array.Empty<Guid>();

    public long Revision { get; init; }

    public JobStatus Status { get; init; }

    public bool IsArchived { get; init; }

    /// <summary>
    /// CreatedUtc and UpdatedUtc are plain DateTime values; only the name marks them as UTC.
    /// </summary>
    public DateTime CreatedUtc { get; init; }

    public DateTime UpdatedUtc { get; init; }

    public Guid CreatedByAccountId { get; init; }

    /// <summary>
    /// CompletedUtc and CompletedByAccountId are nullable and stay null unless set.
    /// </summary>
    public DateTime? CompletedUtc { get; init; }

    public Guid? CompletedByAccountId { get; init; }

    public string? SourceNotes { get; init; }
}
