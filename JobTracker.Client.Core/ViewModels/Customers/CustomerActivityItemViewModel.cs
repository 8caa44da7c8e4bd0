using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Customers;

namespace JobTracker.Client.Core.ViewModels.Customers;

/// <summary>
/// One rendered row in the Customer Detail screen's Activity list.
/// Wraps a <see cref="CustomerActivityDto"/> with the already-formatted
/// attribution text (actor · local time) and the sub-rows derived from
/// its field changes, so treeviews bind directly rather than rebuild text
/// on each rebind.
/// </summary>
public sealed class CustomerActivityItemViewModel
{
    /// <summary>
    /// Every property below is a pass-through or a value derived from this one instance.
    /// </summary>
    private readonly CustomerActivityDto _activity;

    /// <summary>
    /// The DTO is held, not copied, so every property reads its current values; Attribution is
    /// formatted again on each read rather than cached at construction.
    /// </summary>
    public CustomerActivityItemViewModel(CustomerActivityDto activity) => _activity = activity;

    /// <summary>Stable identity, used to preserve selection across reloads.</summary>
    public Guid ActivityId => _activity.ActivityId;

    /// <summary>Human-readable description of the action (the row's main line).</summary>
    public string Heading => _activity.Description;

    /// <summary>
    /// Muted attribution line: "Actor Name · 2026-06-17 09:30".
    /// </summary>
    public string Attribution =>
        $"{_activity.ActorName} · {JobDateTimeText.LocalTimestamp(_activity.CreatedUtc)}";

    /// <summary>
    /// Per-field old/new diffs of the entry. Rendered as the entry's sub-rows.
    /// </summary>
    public IReadOnlyList<CustomerFieldChangeDto> Changes => _activity.Changes;

    /// <summary>
    /// Throws if the DTO's Changes list is null; an empty list gives false, so the entry shows no
    /// sub-rows.
    /// </summary>
    public bool HasChanges => Changes.Count > 0;

    /// <summary>
    /// The customer on the other side of a relationship event, when the
    /// entry has one.
    /// </summary>
    public Guid? RelatedCustomerId => _activity.RelatedCustomerId;

    /// <summary>
    /// True when this entry refers to a related customer.
    /// </summary>
    public bool HasRelatedCustomer => RelatedCustomerId.HasValue;
}
