/*
 * Records one changed job field with its before and after text and optional before and after ids.
 */
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Numbering;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobFieldChangeDto
{
    public JobField Field { get; init; }

    /// <summary>
    /// Before and After have no initializer, so they are null unless set.
    /// </summary>
    public string Before { get; init; }

    public string After { get; init; }

    public Guid? BeforeId { get; init; }

    public Guid? AfterId { get; init; }
}
