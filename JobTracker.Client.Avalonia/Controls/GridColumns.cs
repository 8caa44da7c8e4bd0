/*
 * Builds DataGrid template columns whose cells show one bound property as trimmed, vertically
 * centred text with the same value as a tooltip. Columns start hidden and carry the caller's key
 * as their Tag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Controls;

internal static class GridColumns
{
	/// <summary>
	/// The sort path is the same property the cells bind to. The width starts at the given value,
	/// with a MinWidth of 85.
	/// </summary>
	public static DataGridTemplateColumn Text<T>(object key, string label, string property, double width, IValueConverter? converter = null) where T : class
	{
		return new DataGridTemplateColumn
		{
			Tag = key,
			Header = label,
			SortMemberPath = property,
			Width = new DataGridLength(width),
			MinWidth = 85.0,
			IsVisible = false,
			CellTemplate = new FuncDataTemplate<T>(delegate
			{
				TextBlock textBlock = new TextBlock();
				textBlock.VerticalAlignment = VerticalAlignment.Center;
				textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
				// The same path and converter feed both the text and the tooltip, so a value cut
				// off by trimming can still be read on hover.
				textBlock[!TextBlock.TextProperty] = new Binding(property)
				{
					Converter = converter
				};
				textBlock[!ToolTip.TipProperty] = new Binding(property)
				{
					Converter = converter
				};
				// The font size and margin track the AppFontLabel and AppCellPadding resources and
				// update if those resources change.
				textBlock.Bind(TextBlock.FontSizeProperty, textBlock.GetResourceObservable("AppFontLabel"));
				textBlock.Bind(Layoutable.MarginProperty, textBlock.GetResourceObservable("AppCellPadding"));
				return textBlock;
			})
		};
	}
}
