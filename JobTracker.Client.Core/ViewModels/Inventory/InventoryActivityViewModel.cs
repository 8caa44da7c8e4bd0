/*
 * Turns one inventory activity entry into display text: who acted and when, in local time, plus a
 * before-to-after stock line when the entry records a movement.
 */
using JobTracker.Shared.DTOs.Inventory;

namespace JobTracker.Client.Core.ViewModels.Inventory;

/// <summary>Displays one stock movement or item administration event.</summary>
public sealed class InventoryActivityViewModel(InventoryActivityDto entry)
{
    private readonly InventoryActivityDto _entry = entry;

    public Guid ActivityId => _entry.ActivityId;

    public string Heading => _entry.Description;

    public string Attribution => $"{_entry.ActorName} · {_entry.CreatedUtc.ToLocalTime():dd/MM/yyyy hh:mm tt}";

    public bool HasMovement => _entry.MovementKind is not null;

    /// <summary>
    /// Going from 5 to 8 gives "5 → 8 (+3)"; a drop shows a minus sign, and no change shows "(0)".
    /// </summary>
    public string StockSummary => HasMovement
        ? $"{_entry.QuantityBefore:0.####} → {_entry.QuantityAfter:0.####} ({_entry.QuantityChange:+0.####;-0.####;0})" : string.Empty;

    public string Reason => _entry.Reason ?? string.Empty;

    public IReadOnlyList<InventoryChangeDto> Changes => _entry.Changes;

    public bool HasChanges => Changes.Count > 0;
}
