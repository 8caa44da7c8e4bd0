using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Quotes;

namespace JobTracker.Client.Core.ViewModels.Quotes;

/// <summary>
/// One line of a quote or invoice editor: free text, or a catalogue item copied as a snapshot.
/// </summary>
public sealed partial class QuoteLineViewModel : ObservableObject
{
    private readonly Func<bool> _canEdit;
    private readonly Action? _changed;
    private QuoteCatalogueSnapshotDto? _snapshot;
    /// <summary>
    /// Text typed into an unchanged catalogue line. It is a search, not a new description, until
    /// an item is picked or the search is discarded.
    /// </summary>
    private string? _search;

    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _unit = "each";
    [ObservableProperty] private decimal _quantity = 1m;
    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private PriceTaxBasis _taxBasis;
    [ObservableProperty] private string? _internalPriceNote;
    /// <summary>Set by the editor after each calculation: the amount before the overall discount.</summary>
    [ObservableProperty] private decimal _total;

    public QuoteLineViewModel(QuoteLineDto line, Func<bool> canEdit, Func<decimal> taxRate, Action changed)
    {
        _canEdit = canEdit;
        LineId = line.LineId;
        CatalogueItemId = line.CatalogueItemId;
        _snapshot = line.CatalogueSnapshot;
        IsCustomized = line.IsCustomized;
        Description = line.Description;
        Unit = line.Unit;
        Quantity = line.Quantity;
        UnitPrice = line.UnitPrice;
        TaxBasis = line.TaxBasis;
        InternalPriceNote = line.InternalPriceNote;
        // A fixed discount stated including tax is shown as its amount before tax.
        Discount = new DiscountEntryViewModel(canEdit, discount => discount.Basis == PriceTaxBasis.TaxInclusive
            ? QuoteCalculation.Money(SalesPricing.UnitPrice(discount.Value, PriceTaxBasis.TaxInclusive, PriceTaxBasis.TaxExclusive, taxRate()))
            : discount.Value);
        Discount.Load(line.Discount);
        Discount.Changed += changed;
        // Set last, so filling the fields above reports no change.
        _changed = changed;
    }

    public Guid LineId { get; }
    public Guid? CatalogueItemId { get; private set; }
    public bool FromCatalogue => CatalogueItemId is not null;
    /// <summary>True once the price differs from the one the catalogue snapshot was copied with.</summary>
    public bool IsCustomized { get; private set; }
    public DiscountEntryViewModel Discount { get; }
    public bool CanEdit => _canEdit();

    public Func<string, CancellationToken, Task<IReadOnlyList<CatalogueItemDto>>>? SuggestCatalogue { get; set; }
    public Action<QuoteLineViewModel, CatalogueItemDto>? SelectCatalogue { get; set; }

    public string ItemEntryText
    {
        get => _search ?? Description;
        set
        {
            if (!CanEdit || value == ItemEntryText) return;
            // Typing on an unchanged catalogue line searches; on any other line it is the description.
            if (FromCatalogue && !IsCustomized)
            {
                _search = value;
                OnPropertyChanged();
            }
            else Description = value ?? string.Empty;
        }
    }

    public void DiscardCatalogueSearch()
    {
        _search = null;
        OnPropertyChanged(nameof(ItemEntryText));
    }

    internal void UseCatalogue(Guid itemId, QuoteCatalogueSnapshotDto snapshot)
    {
        _search = null;
        _snapshot = snapshot;
        CatalogueItemId = itemId;
        IsCustomized = false;
        Description = snapshot.Description;
        if (!string.IsNullOrWhiteSpace(snapshot.Unit)) Unit = snapshot.Unit;
        UnitPrice = snapshot.UnitPrice ?? 0m;
        TaxBasis = snapshot.TaxBasis;
        OnPropertyChanged(nameof(FromCatalogue));
        OnPropertyChanged(nameof(IsCustomized));
        OnPropertyChanged(nameof(ItemEntryText));
        _changed?.Invoke();
    }

    internal void Refresh(string currencyCode)
    {
        Discount.CurrencyCode = currencyCode;
        OnPropertyChanged(nameof(CanEdit));
    }

    public QuoteLineDto Build() => new()
    {
        LineId = LineId,
        CatalogueItemId = CatalogueItemId,
        CatalogueSnapshot = _snapshot,
        IsCustomized = IsCustomized,
        InternalPriceNote = string.IsNullOrWhiteSpace(InternalPriceNote) ? null : InternalPriceNote,
        Description = Description.Trim(),
        Unit = Unit.Trim(),
        Quantity = Quantity,
        UnitPrice = UnitPrice,
        TaxBasis = TaxBasis,
        Discount = Discount.Value
    };

    partial void OnDescriptionChanged(string value)
    {
        OnPropertyChanged(nameof(ItemEntryText));
        _changed?.Invoke();
    }

    partial void OnUnitChanged(string value) => _changed?.Invoke();
    partial void OnQuantityChanged(decimal value) => _changed?.Invoke();
    partial void OnInternalPriceNoteChanged(string? value) => _changed?.Invoke();

    partial void OnUnitPriceChanged(decimal value)
    {
        if (_changed is not null && _snapshot?.UnitPrice is { } copied)
        {
            IsCustomized = value != copied;
            OnPropertyChanged(nameof(IsCustomized));
        }
        _changed?.Invoke();
    }

    // A fixed discount with no stated basis follows the line's basis, so it keeps the old basis
    // before the line's basis changes.
    partial void OnTaxBasisChanging(PriceTaxBasis oldValue, PriceTaxBasis newValue) => Discount?.PreserveFixedLineBasis(oldValue);

    partial void OnTaxBasisChanged(PriceTaxBasis value) => _changed?.Invoke();
}
