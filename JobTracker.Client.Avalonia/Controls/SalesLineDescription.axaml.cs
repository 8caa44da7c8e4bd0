using System;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using JobTracker.Client.Core.ViewModels.Quotes;

using JobTracker.Shared.DTOs.Inventory;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// Quote/order line description cell: read-only text when the line can't be
/// edited, otherwise a free-text field with a live catalogue search.
/// Picking a result hands it to the line's catalogue selection.
/// </summary>
public partial class SalesLineDescription : UserControl
{
    public SalesLineDescription()
    {
        InitializeComponent();

        // Results come back as plain objects; the item template shows each as a CatalogueItemDto.
        ItemEntry.AsyncPopulator = async (text, token) =>
        {
            // An unfocused field gives no suggestions, so binding or restoring text never pops the
            // dropdown open.
            if (!ItemEntry.IsKeyboardFocusWithin)
            {
                return Array.Empty<object>();
            }

            if (DataContext is not QuoteLineViewModel line || !line.CanEdit ||
                line.SuggestCatalogue is null)
            {
                return [];
            }

            // Reopening with the just-picked text shows the full catalogue,
            // not matches between the item's own characters.
            var query = line.FromCatalogue && text == line.Description
                ? string.Empty
                : text ?? string.Empty;

            var results = await line.SuggestCatalogue(query, token);

            // The search is awaited, so by the time it returns focus may have moved, the cell may
            // hold another line, or a newer keystroke may have cancelled it; stale results are
            // dropped in each case.
            return ItemEntry.IsKeyboardFocusWithin &&
                   ReferenceEquals(DataContext, line) &&
                   !token.IsCancellationRequested
                ? results
                : [];
        };

        // Escape on an unchanged catalogue line closes the dropdown and puts
        // the field back to the item's text — other keys must still open/navigate it.
        ItemEntry.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape ||
                DataContext is not QuoteLineViewModel { FromCatalogue: true, IsCustomized: false } line)
            {
                return;
            }

            // Handled in the tunnel phase before the box sees the key, so its own Escape handling
            // doesn't run as well.
            e.Handled = true;
            ItemEntry.IsDropDownOpen = false;
            line.DiscardCatalogueSearch();
            RestoreSelectionAfterClose(line);
        }, RoutingStrategies.Tunnel);

        // Losing focus discards any half-finished catalogue search.
        ItemEntry.LostFocus += (_, _) =>
        {
            if (DataContext is not QuoteLineViewModel line)
            {
                return;
            }

            // Posted at background priority so focus has settled first; if focus moved back inside
            // the field, such as into its dropdown, the search is kept.
            Dispatcher.UIThread.Post(() =>
            {
                if (!ItemEntry.IsKeyboardFocusWithin)
                {
                    line.DiscardCatalogueSearch();
                }
            }, DispatcherPriority.Background);
        };

        ItemEntry.SelectionCommitted += selected =>
        {
            if (DataContext is not QuoteLineViewModel line ||
                selected is not CatalogueItemDto catalogueItem)
            {
                return;
            }

            // SelectCatalogue may be unset, in which case the pick only closes the dropdown and
            // resets the text.
            line.SelectCatalogue?.Invoke(line, catalogueItem);
            ItemEntry.IsDropDownOpen = false;
            RestoreSelectionAfterClose(line);
        };
    }

    // Once the dropdown close has settled, put the field back in step with
    // the model's text for the line.
    private void RestoreSelectionAfterClose(QuoteLineViewModel line) =>
        Dispatcher.UIThread.Post(() =>
        {
            // Skipped if the cell was rebound to another line or the dropdown reopened before this
            // ran.
            if (ReferenceEquals(DataContext, line) && !ItemEntry.IsDropDownOpen)
            {
                line.DiscardCatalogueSearch();
                ItemEntry.SetCurrentValue(AutoCompleteBox.TextProperty, line.ItemEntryText);
            }
        }, DispatcherPriority.Background);
}
