/*
 * Switches a two-child Grid between side-by-side and stacked layouts on each measure pass, based
 * on the ViewportSize property rather than its own measure constraint. Every styled property marks
 * the control for re-measure. MeasureOverride then chooses the mode, rebuilds the column
 * definitions only when the mode or selector width changed, updates spacing, places the second
 * child, caps the first child's height, and finally runs the base Grid measure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// A responsive master-detail grid for list/details screens. On wide viewports the
/// selector and the details sit side by side; on narrow ones they are stacked and
/// the selector height is capped. The <c>:wide</c> pseudo-class is set while the
/// side-by-side layout is active.
/// </summary>
public sealed class AdaptiveDetailGrid : Grid
{
	/// <summary>
	/// The comparison is inclusive: a viewport width of 1000 gives the wide layout, and 999 gives
	/// the stacked one.
	/// </summary>
	public const double WideLayoutBreakpoint = 1000d;
	/// <summary>
	/// In wide mode the selector cap is the viewport height minus this value, floored at
	/// StackedSelectorMaxHeight. For example, a height of 900 gives max(260, 660) = 660, and a
	/// height of 400 gives max(260, 160) = 260.
	/// </summary>
	private const double PageChromeHeight = 240d;

	public static readonly StyledProperty<Size> ViewportSizeProperty =
		AvaloniaProperty.Register<AdaptiveDetailGrid, Size>(nameof(ViewportSize));
	public static readonly StyledProperty<double> SelectorWidthProperty =
		AvaloniaProperty.Register<AdaptiveDetailGrid, double>(nameof(SelectorWidth), 280d);
	public static readonly StyledProperty<double> StackedSelectorMaxHeightProperty =
		AvaloniaProperty.Register<AdaptiveDetailGrid, double>(nameof(StackedSelectorMaxHeight), 260d);
	public static readonly StyledProperty<double> WideColumnSpacingProperty =
		AvaloniaProperty.Register<AdaptiveDetailGrid, double>(nameof(WideColumnSpacing), 30d);
	public static readonly StyledProperty<double> StackRowSpacingProperty =
		AvaloniaProperty.Register<AdaptiveDetailGrid, double>(nameof(StackRowSpacing), 22d);

	/// <summary>
	/// Starts as null, so the first measure always builds the columns, whichever mode applies.
	/// </summary>
	private bool? _wasWide;
	private double _lastSelectorWidth;

	public Size ViewportSize { get => GetValue(ViewportSizeProperty); set => SetValue(ViewportSizeProperty, value); }
	public double SelectorWidth { get => GetValue(SelectorWidthProperty); set => SetValue(SelectorWidthProperty, value); }
	public double StackedSelectorMaxHeight { get => GetValue(StackedSelectorMaxHeightProperty); set => SetValue(StackedSelectorMaxHeightProperty, value); }
	public double WideColumnSpacing { get => GetValue(WideColumnSpacingProperty); set => SetValue(WideColumnSpacingProperty, value); }
	public double StackRowSpacing { get => GetValue(StackRowSpacingProperty); set => SetValue(StackRowSpacingProperty, value); }

	static AdaptiveDetailGrid()
	{
		// Layout is recomputed only inside MeasureOverride, so each of these properties must
		// invalidate measure when it changes.
		AffectsMeasure<AdaptiveDetailGrid>(ViewportSizeProperty, SelectorWidthProperty,
			StackedSelectorMaxHeightProperty, WideColumnSpacingProperty, StackRowSpacingProperty);
	}

	/// <summary>
	/// Row 0 holds the selector; when stacked, the details move to row 1.
	/// </summary>
	public AdaptiveDetailGrid() => RowDefinitions = new RowDefinitions("Auto,Auto");

	protected override Size MeasureOverride(Size constraint)
	{
		bool wide = ViewportSize.Width >= WideLayoutBreakpoint;
		// Replacing ColumnDefinitions on every pass is avoided; it is rebuilt only on a mode or
		// width change.
		if (_wasWide != wide || _lastSelectorWidth != SelectorWidth)
		{
			// Invariant formatting keeps "." as the decimal separator. A SelectorWidth of 280.5
			// yields "280.5,*" rather than "280,5,*" in comma-decimal cultures.
			ColumnDefinitions = new ColumnDefinitions(wide ? System.FormattableString.Invariant($"{SelectorWidth},*") : "*");
			PseudoClasses.Set(":wide", wide);
			_wasWide = wide;
			_lastSelectorWidth = SelectorWidth;
		}

		ColumnSpacing = wide ? WideColumnSpacing : 0d;
		RowSpacing = wide ? 0d : StackRowSpacing;
		// With any other child count, the children keep their own placement and height.
		if (Children.Count == 2)
		{
			Children[0].VerticalAlignment = VerticalAlignment.Top;
			Children[0].MaxHeight = wide
				? System.Math.Max(StackedSelectorMaxHeight, ViewportSize.Height - PageChromeHeight)
				: StackedSelectorMaxHeight;
			// Child 0 stays at the default row 0, column 0 in both modes.
			SetColumn(Children[1], wide ? 1 : 0);
			SetRow(Children[1], wide ? 0 : 1);
		}
		return base.MeasureOverride(constraint);
	}
}
