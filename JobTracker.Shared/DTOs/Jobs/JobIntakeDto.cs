/*
 * Carries an intake entry: notes, creator name, revision, archive flag, creation time and the id
 * of a converted job.
 */
using JobTracker.Shared.DTOs.Addresses;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobIntakeDto
{
    public Guid IntakeId { get; init; }

    public Guid OrganizationId { get; init; }

    /// <summary>
    /// Notes and CreatedByName start as empty strings, not null.
    /// </summary>
    public string Notes { get; init; } = string.Empty;

    public string CreatedByName { get; init; } = string.Empty;

    public long Revision { get; init; }

    public bool IsArchived { get; init; }

    public DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Stays null unless a job id is set.
    /// </summary>
    public Guid? ConvertedJobId { get; init; }
}
