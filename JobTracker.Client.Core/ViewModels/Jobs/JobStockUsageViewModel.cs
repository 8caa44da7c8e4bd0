using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>
/// One accepted-quote line that can be ticked, with a quantity up to its outstanding balance, when
/// a job is completed.
/// </summary>
public sealed partial class JobStockUsageViewModel : ObservableObject
{
    private readonly Action _changed;

    public JobStockUsageViewModel(QuoteStockRequirementDto requirement, Action changed)
    {
        Requirement = requirement;
        _changed = changed;
        // The whole outstanding balance is offered by default; the field is set so construction
        // reports no change.
        _quantity = requirement.OutstandingQuantity;
    }

    public QuoteStockRequirementDto Requirement { get; }
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _canSelect;
    [ObservableProperty] private decimal? _quantity;
    public decimal Maximum => Requirement.OutstandingQuantity;
    public string Description => Requirement.Description;
    public string Unit => Requirement.Unit;
    public string Label => $"{Requirement.QuoteReference} · {Requirement.Description}";
    /// <summary>A free (non-inventory) line has no stock figure.</summary>
    public string Available => Requirement.ItemId is null
        ? string.Empty
        : Requirement.QuantityOnHand.ToString("0.####", CultureInfo.CurrentCulture);

    public JobStockUsageInputDto Build() => new()
    {
        QuoteId = Requirement.QuoteId,
        AcceptedVersion = Requirement.AcceptedVersion,
        LineId = Requirement.LineId,
        ItemId = Requirement.ItemId,
        Quantity = Quantity ?? 0m
    };

    partial void OnIsSelectedChanged(bool value) => _changed();
    partial void OnQuantityChanged(decimal? value) => _changed();
}
