/*
 * Presents a tax basis as a two-item combo box whose selected index maps directly onto
 * PriceTaxBasis. Basis binds two-way by default. A user selection writes back to Basis, and a
 * Basis change moves the selection. Setting the same index again raises no further change, so the
 * two directions settle. TaxLabel only changes the item text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using JobTracker.Shared.Enums.Inventory;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// Explicit tax basis selector. Uses the normalized global comboboxes so menus
/// read "Excluding GST" / "Including GST" instead of flat Yes / No text.
/// </summary>
public sealed class TaxBasisPicker : ComboBox
{
	public static readonly StyledProperty<PriceTaxBasis> BasisProperty =
		AvaloniaProperty.Register<TaxBasisPicker, PriceTaxBasis>(nameof(Basis), PriceTaxBasis.TaxExclusive, defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

	public static readonly StyledProperty<string> TaxLabelProperty =
		AvaloniaProperty.Register<TaxBasisPicker, string>(nameof(TaxLabel), "tax");

	protected override Type StyleKeyOverride => typeof(ComboBox);

	public PriceTaxBasis Basis
	{
		get => GetValue(BasisProperty);
		set => SetValue(BasisProperty, value);
	}

	public string TaxLabel
	{
		get => GetValue(TaxLabelProperty);
		set => SetValue(TaxLabelProperty, value);
	}

	private readonly ComboBoxItem _exclusive = new();
	private readonly ComboBoxItem _inclusive = new();

	public TaxBasisPicker()
	{
		UpdateLabels();
		// The order of the items must match the enum's underlying values: index 0 is the first and
		// index 1 the second.
		ItemsSource = new[] { _exclusive, _inclusive };
		SelectedIndex = (int)Basis;
		SelectionChanged += (_, _) =>
		{
			// This skips -1, the index when nothing is selected, so clearing the selection leaves
			// Basis unchanged.
			if(SelectedIndex is >= 0 and <= 1)
				SetCurrentValue(BasisProperty, (PriceTaxBasis)SelectedIndex);
		};
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if(change.Property == BasisProperty)
			SelectedIndex = (int)Basis;
		else if(change.Property == TaxLabelProperty)
			UpdateLabels();
	}

	private void UpdateLabels()
	{
		// Blank or whitespace text falls back to "tax". For example, " GST " gives "Excluding GST"
		// and "Including GST".
		string label = string.IsNullOrWhiteSpace(TaxLabel) ? "tax" : TaxLabel.Trim();
		_exclusive.Content = $"Excluding {label}";
		_inclusive.Content = $"Including {label}";
	}
}
