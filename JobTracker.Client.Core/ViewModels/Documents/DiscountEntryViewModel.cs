/*
 * Turns typed discount text into a QuoteDiscountDto. A trailing "%" picks percentage mode, a
 * leading currency prefix, code or symbol picks fixed-amount mode, and text with neither keeps the
 * current mode. The Text setter and the IsPercentage/IsFixedAmount toggles both strip the notation
 * with ReadNotation and then call Apply. Apply validates the number, keeps the entered text for
 * redisplay, replaces Value only when the entry is valid, and then raises property notifications
 * and Changed. Load sets Value from outside and drops any pending text. Edits do nothing while the
 * canEdit callback returns false.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Limits;

namespace JobTracker.Client.Core.ViewModels.Documents;

/// <summary>
/// Document discount input whose percentage or fixed-amount notation selects its
/// persisted interpretation.
/// </summary>
public sealed class DiscountEntryViewModel : ObservableObject
{
    private readonly Func<bool> _canEdit;
    /// <summary>
    /// When supplied, a fixed discount displays this callback's result instead of the stored value,
    /// and Apply sets Basis itself instead of carrying the previous one over.
    /// </summary>
    private readonly Func<QuoteDiscountDto, decimal>? _lineAmountBeforeTax;
    private string _currencyCode;
    private DiscountKind _mode;
    /// <summary>
    /// Holds the entered text, or the bare number once its notation is removed. Null makes Text
    /// show the formatted Value, and Load resets it to null.
    /// </summary>
    private string? _input;

    public event Action? Changed;

    public DiscountEntryViewModel(Func<bool> canEdit, Func<QuoteDiscountDto, decimal>? lineAmountBeforeTax = null)
    {
        _canEdit = canEdit;
        _lineAmountBeforeTax = lineAmountBeforeTax;
        _currencyCode = string.Empty;
        _mode = DiscountKind.Percentage;
        Value = new();
    }

    public QuoteDiscountDto Value { get; private set; }

    public bool IsInvalid { get; private set; }

    public string CurrencyCode
    {
        get => _currencyCode;
        set
        {
            if (!SetProperty(ref _currencyCode, value))
                return;

            OnPropertyChanged(nameof(CurrencyPrefix));
            OnPropertyChanged(nameof(FixedSymbol));
            OnPropertyChanged(nameof(FixedLabel));
            OnPropertyChanged(nameof(Display));
        }
    }

    /// <summary>
    /// Dollar currencies and an empty code share "$". An unlisted code shows itself with a trailing
    /// space, so "JPY" gives "JPY ".
    /// </summary>
    public string CurrencyPrefix => CurrencyCode.ToUpperInvariant() switch
    {
        "NZD" or "AUD" or "USD" or "CAD" or "" => "$",
        "GBP" => "£",
        "EUR" => "€",
        _ => CurrencyCode + " "
    };

    /// <summary>
    /// A multi-letter prefix falls back to the generic currency sign: "JPY " trims to "JPY", which
    /// has length 3, so the result is "¤". The result is therefore always one character long.
    /// </summary>
    public string FixedSymbol => CurrencyPrefix.Trim().Length == 1 ? CurrencyPrefix.Trim() : "¤";

    public string FixedLabel => string.IsNullOrEmpty(CurrencyCode) ? "Fixed amount" : $"Fixed amount ({CurrencyCode})";

    public bool IsPercentage
    {
        get => _mode == DiscountKind.Percentage;
        // Setting false does nothing, so the mode only changes when the other option is set true.
        set { if (value) Select(DiscountKind.Percentage); }
    }

    public bool IsFixedAmount
    {
        get => _mode == DiscountKind.FixedAmount;
        set => Select(value ? DiscountKind.FixedAmount : DiscountKind.Percentage);
    }

    public string InputHint => IsPercentage
        ? "Enter a percentage from 0 to 100."
        : "Enter a fixed amount with up to two decimal places.";

    /// <summary>
    /// Percentages show up to four decimals without trailing zeros, so 12.5 shows "12.5", and fixed
    /// amounts show two decimals. Kind None gives an empty string, so a zero discount displays
    /// blank.
    /// </summary>
    private string FormattedAmount => Value.Kind switch
    {
        DiscountKind.Percentage => $"{Value.Value:0.####}",
        DiscountKind.FixedAmount => $"{_lineAmountBeforeTax?.Invoke(Value) ?? Value.Value:0.00}",
        _ => string.Empty
    };

    public string Display => Value.Kind switch
    {
        DiscountKind.Percentage => FormattedAmount + "%",
        DiscountKind.FixedAmount => CurrencyPrefix + FormattedAmount,
        _ => string.Empty
    };

    public string Text
    {
        get => _input ?? FormattedAmount;
        set
        {
            var input = value ?? string.Empty;
            // Entering only "%" or a currency symbol switches the mode and leaves the amount
            // alone. Unchanged text is skipped so the same entry is not applied twice.
            if (!_canEdit() || Text == input || TrySelectSymbol(input))
                return;

            var number = ReadNotation(input, out var mode);
            Apply(input, number, mode ?? _mode);
        }
    }

    public void Load(QuoteDiscountDto discount)
    {
        Value = discount;
        // A discount of kind None loads in percentage mode.
        _mode = discount.Kind == DiscountKind.FixedAmount ? DiscountKind.FixedAmount : DiscountKind.Percentage;
        _input = null;
        IsInvalid = false;
        NotifyEditor();
    }

    public void PreserveFixedLineBasis(PriceTaxBasis basis)
    {
        // Fills in a missing basis on fixed discounts only. It raises no property notifications.
        if (Value is { Kind: DiscountKind.FixedAmount } discount && discount.Basis is null)
            Value = Value with { Basis = basis };
    }

    /// <summary>
    /// Call this when the line-amount callback would return a different figure, because nothing
    /// else re-reads it.
    /// </summary>
    public void RefreshDisplayedAmount()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Display));
    }

    private bool TrySelectSymbol(string text)
    {
        if (!_canEdit())
            return false;

        // "$" selects fixed amount even when the currency prefix is "£".
        if (text == "%")
            Select(DiscountKind.Percentage);
        else if (text == "$" || text == FixedSymbol)
            Select(DiscountKind.FixedAmount);
        else
            return false;

        return true;
    }

    private void Select(DiscountKind mode)
    {
        if (!_canEdit() || mode == _mode)
            return;

        // Re-applies the current number under the new mode, so "15%" switched to fixed becomes a
        // fixed 15. The stripped number is passed as the input, so an empty entry stays valid.
        var input = ReadNotation(Text, out _) ?? string.Empty;
        Apply(input, input, mode);
    }

    /// <summary>
    /// Percentage notation wins. Otherwise the active currency prefix or the neutral fixed
    /// symbol selects fixed amount; an absent notation preserves the selected mode.
    /// </summary>
    private string? ReadNotation(string input, out DiscountKind? mode)
    {
        var text = input.Trim();
        if (text.EndsWith('%'))
        {
            mode = DiscountKind.Percentage;
            return text[..^1].TrimEnd();
        }

        mode = null;
        if (text.Length == 0 || char.IsDigit(text[0]))
            return text;

        var prefix = CurrencyPrefix.Trim();
        // With CurrencyCode "NZD", the entry "nzd 20" matches the code rather than "$", so the
        // result is "20" in fixed mode.
        if (CurrencyCode.Length > 0 && text.StartsWith(CurrencyCode, StringComparison.OrdinalIgnoreCase))
            prefix = CurrencyCode;

        if (prefix.Length > 0 && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            mode = DiscountKind.FixedAmount;
            return text[prefix.Length..].TrimStart();
        }

        // "$" is accepted for any currency, so with prefix "£" the entry "$5" returns "5". Slicing
        // off one character works because FixedSymbol is always one character.
        if (text.StartsWith('$') || text.StartsWith(FixedSymbol, StringComparison.Ordinal))
        {
            mode = DiscountKind.FixedAmount;
            return text[1..].TrimStart();
        }

        // Any other leading text is returned unchanged and then fails to parse in Apply.
        return text;
    }

    private void Apply(string input, string? number, DiscountKind mode)
    {
        _mode = mode;
        // AllowDecimalPoint alone rejects signs, thousands separators and surrounding spaces, so
        // "-5" or "1,000" is invalid. The decimal separator follows the current culture.
        var valid = decimal.TryParse(
            number,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.CurrentCulture,
            out var amount);

        // Blank input is never invalid: TryParse leaves amount at 0, so it stores kind None. The
        // rounding test rejects extra precision, so a fixed 12.345 (which rounds to 12.35) or a
        // percentage of 12.34567 is invalid.
        IsInvalid = !string.IsNullOrWhiteSpace(input)
            && (!valid
                || amount > QuoteLimits.MaximumAmount
                || (IsPercentage && amount > 100)
                || Math.Round(amount, IsPercentage ? 4 : 2) != amount);
        // A parsed entry keeps only its number, so the notation disappears from Text. An unparsed
        // entry keeps what was typed.
        _input = valid ? number : input;

        // An invalid entry keeps the previous Value but still notifies the editor and raises
        // Changed.
        if (!IsInvalid)
        {
            // A zero amount stores kind None, while _mode still keeps the chosen mode.
            var nextMode = amount == 0 ? DiscountKind.None : mode;
            PriceTaxBasis? fixedBasis = Value.Basis;
            // Without the callback, the previous Basis carries over to the new value.
            if (_lineAmountBeforeTax is not null)
                fixedBasis = nextMode == DiscountKind.FixedAmount ? PriceTaxBasis.TaxExclusive : null;

            Value = new()
            {
                Kind = nextMode,
                Value = amount,
                Basis = fixedBasis
            };
        }

        NotifyEditor();
        Changed?.Invoke();
    }

    private void NotifyEditor()
    {
        OnPropertyChanged(nameof(IsPercentage));
        OnPropertyChanged(nameof(IsFixedAmount));
        OnPropertyChanged(nameof(IsInvalid));
        OnPropertyChanged(nameof(InputHint));
        RefreshDisplayedAmount();
    }
}
