using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using JobTracker.Shared.DTOs.Customers;
namespace JobTracker.Client.Avalonia.Windows.Customers {
    public partial class CustomerEditorWindow
    {
        /// <summary>
        /// Builds one collapsible history entry. Every binding resolves against the entry's
        /// DataContext: Heading, Attribution, Changes, HasChanges and HasRelatedCustomer.
        /// </summary>
        private Control BuildHistoryEntry()
        {
            var heading = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            heading.Bind(TextBlock.TextProperty, new Binding("Heading"));

            var attribution = new TextBlock();
            attribution.Bind(TextBlock.TextProperty, new Binding("Attribution"));
            attribution.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontCaption"));
            attribution.Classes.Add("muted");

            var header = new StackPanel();
            header.Bind(StackPanel.SpacingProperty, new DynamicResourceExtension("AppGapSmall"));
            header.Children.Add(heading);
            header.Children.Add(attribution);

            // The widths 140,*,*, the spacing of 14 and the side margins of 10 match
            // BuildFieldChangeRow, so the headers line up over each change row. Change them
            // together.
            var columnHeaders = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(140, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = 14,
                Margin = new Thickness(10, 0, 10, 8)
            };

            var fieldHeader = new TextBlock { Text = "Field", FontWeight = FontWeight.SemiBold };
            columnHeaders.Children.Add(fieldHeader);

            var beforeHeader = new TextBlock { Text = "Before", FontWeight = FontWeight.SemiBold };
            Grid.SetColumn(beforeHeader, 1);
            columnHeaders.Children.Add(beforeHeader);

            var afterHeader = new TextBlock { Text = "After", FontWeight = FontWeight.SemiBold };
            Grid.SetColumn(afterHeader, 2);
            columnHeaders.Children.Add(afterHeader);

            var changes = new ItemsControl();
            changes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Changes"));
            // The change argument is ignored. The row binds Field, Before and After through the
            // DataContext that the ItemsControl gives each item.
            changes.ItemTemplate = new FuncDataTemplate<CustomerFieldChangeDto>((change, _) => BuildFieldChangeRow());

            var openRelatedCustomer = new Button
            {
                Content = "Open related customer",
                Margin = new Thickness(10, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            openRelatedCustomer.Classes.Add("secondary");
            openRelatedCustomer.Bind(Visual.IsVisibleProperty, new Binding("HasRelatedCustomer"));
            openRelatedCustomer.Click += OnOpenHistoryCustomer;

            var body = new StackPanel();
            // When an entry has no changes, this hides the Field/Before/After headers so they
            // don't sit over an empty list.
            columnHeaders.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));
            body.Children.Add(columnHeaders);
            body.Children.Add(changes);
            body.Children.Add(openRelatedCustomer);

            return new Expander
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 12),
                Header = header,
                Content = body
            };
        }

        /// <summary>
        /// One Field/Before/After row of a history entry, aligned with its 140,*,* column headers.
        /// </summary>
        private static Control BuildFieldChangeRow() => ChangeRow("140,*,*", 14, new Thickness(10, 6, 10, 6));

        /// <summary>
        /// One row of the update preview: Field/Before/After and the number of matching jobs.
        /// </summary>
        private static Control BuildFieldMatchRow()
        {
            var row = ChangeRow("120,*,*,Auto", 12, new Thickness(0, 3, 0, 3));
            var jobs = new TextBlock();
            // Formats the count, so a Jobs value of 3 shows as "3 jobs".
            jobs.Bind(TextBlock.TextProperty, new Binding("Jobs") { StringFormat = "{0} jobs" });
            jobs.Classes.Add("muted");
            // Column 3 is the Auto column added by "120,*,*,Auto".
            Grid.SetColumn(jobs, 3);
            row.Children.Add(jobs);
            return row;
        }

        /// <summary>
        /// Columns 0 to 2 always hold Field, Before and After, so the columns string needs at least
        /// three columns. Callers can add their own cells from column 3 on. Before and After can be
        /// selected so their values can be copied.
        /// </summary>
        private static Grid ChangeRow(string columns, double spacing, Thickness margin)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions(columns), ColumnSpacing = spacing, Margin = margin };
            row.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Field"), TextWrapping = TextWrapping.Wrap });
            var before = new SelectableTextBlock { [!TextBlock.TextProperty] = new Binding("Before"), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(before, 1);
            row.Children.Add(before);
            var after = new SelectableTextBlock { [!TextBlock.TextProperty] = new Binding("After"), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(after, 2);
            row.Children.Add(after);
            return row;
        }
    }
}
