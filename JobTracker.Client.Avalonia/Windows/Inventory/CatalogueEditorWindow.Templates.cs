/*
 * Builds the control trees the catalogue editor uses as item templates, and the draft and clean
 * window title strings. Each template binds by property name, so values resolve against whatever
 * data context the containing list assigns to the item. The activity template stacks text lines
 * with a before/after change table whose rows come from BuildChangeRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using JobTracker.Shared.DTOs.Inventory;

namespace JobTracker.Client.Avalonia.Windows.Inventory;

/// <summary>
/// Code-behind for the catalogue editor.
/// </summary>
public partial class CatalogueEditorWindow : DraftDocumentWindow
{
    /// <inheritdoc />
    public string WindowTitleDraft => $"{Title} [DRAFT]";

    /// <inheritdoc />
    public string WindowTitleClean => Title ?? string.Empty;

    /// <summary>
    /// Item template that shows an entry's label.
    /// </summary>
    private static Control BuildLabelItem() =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") };

    /// <summary>
    /// Section showing a stock movement: heading, attribution, stock summary,
    /// reason and the before/after table of changed fields.
    /// </summary>
    private static Control BuildActivityItem()
    {
        // Spacing comes from the "AppGap" resource and is looked up dynamically, so it follows
        // theme or resource changes at runtime.
        var section = new StackPanel
        {
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("AppGap"),
        };

        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Heading"),
            FontWeight = FontWeight.SemiBold,
        });

        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Attribution"),
            Classes = { "muted" },
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontCaption"),
        });

        // Both the stock summary and the reason hide together when HasMovement is false.
        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StockSummary"),
            [!Visual.IsVisibleProperty] = new Binding("HasMovement"),
            FontWeight = FontWeight.SemiBold,
        });

        section.Children.Add(new SelectableTextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Reason"),
            [!Visual.IsVisibleProperty] = new Binding("HasMovement"),
            TextWrapping = TextWrapping.Wrap,
        });

        // Hiding this panel removes the header row as well as the rows, so entries without changes
        // show no empty table.
        var changes = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasChanges"),
            Spacing = 6,
        };

        // A fixed 140-wide field column and two equal star columns: at 440 wide, 440 − 140 − 2×12
        // spacing = 276, so before and after get 138 each.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,*"),
            ColumnSpacing = 12,
        };
        // Without a Grid.SetColumn call this cell stays in column 0, the field column.
        header.Children.Add(new TextBlock { Text = "Field", FontWeight = FontWeight.SemiBold });
        var before = new TextBlock { Text = "Before", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(before, 1);
        header.Children.Add(before);
        var after = new TextBlock { Text = "After", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(after, 2);
        header.Children.Add(after);
        changes.Children.Add(header);

        // The template ignores its arguments, so each row's bindings resolve through the row's
        // inherited data context, one InventoryChangeDto per row.
        changes.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Changes"),
            ItemTemplate = new FuncDataTemplate<InventoryChangeDto>((_, _) => BuildChangeRow()),
        });

        section.Children.Add(changes);

        // The bottom margin of 12 separates consecutive activity entries in the list.
        return new Border
        {
            Classes = { "settings-section" },
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = section,
        };
    }
}
