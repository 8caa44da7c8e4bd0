/*
 * Builds the template for one row in the catalogue editor's list of changes. It is a three-column
 * grid showing the field name, its earlier value and its new value. Each cell is bound by name to
 * the row's data context, so the row shows Field, Before and After.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Windows.Inventory;

public partial class CatalogueEditorWindow : DraftDocumentWindow
{
    private static Control BuildChangeRow()
    {
        // The first column is a fixed 140 wide for the field name; the earlier and new values
        // share the rest equally.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 4, 0, 4),
        };

        var field = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Field"),
            TextWrapping = TextWrapping.Wrap,
        };
        row.Children.Add(field);

        // The values are selectable so they can be copied. All three cells wrap long text instead
        // of widening the row.
        var before = new SelectableTextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Before"),
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(before, 1);
        row.Children.Add(before);

        var after = new SelectableTextBlock
        {
            [!TextBlock.TextProperty] = new Binding("After"),
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(after, 2);
        row.Children.Add(after);

        return row;
    }
}
