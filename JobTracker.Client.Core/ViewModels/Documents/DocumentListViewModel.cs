/*
 * Holds the shared column-layout logic for document list view models: sort column and direction,
 * column order, visibility and widths. Each setter checks CanCustomize, builds a proposed layout
 * as a record `with` copy, checks that it is valid, and skips the write when nothing would change.
 * It then passes the layout to the lazily created preferences store. Changes in the store are
 * raised again as property notifications for Layout and its error. Sort changes and the layout
 * reset also start a page refresh.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Preferences;

namespace JobTracker.Client.Core.ViewModels.Documents;

public abstract partial class DocumentListViewModel<TColumn, TLayout> : DocumentFilterViewModel
    where TColumn : struct, Enum
    where TLayout : DocumentListPreferences<TColumn>, new()
{
    private SavedListPreferences<TLayout>? _preferences;

    protected abstract SavedListPreferences<TLayout> CreatePreferences();

    protected abstract Task RefreshLayoutPageAsync();

    protected abstract bool CanCustomize { get; }

    protected SavedListPreferences<TLayout> Preferences
    {
        get
        {
            if (_preferences != null)
            {
                return _preferences;
            }

            // The store is created on first access, so the Changed handler is attached only once
            // and later reads return the same instance.
            _preferences = CreatePreferences();
            _preferences.Changed += _ =>
            {
                OnPropertyChanged(nameof(Layout));
                OnPropertyChanged(nameof(LayoutError));
                OnPropertyChanged(nameof(HasLayoutError));
            };
            return _preferences;
        }
    }

    public TLayout Layout => Preferences.Value;
    public string? LayoutError => Preferences.Error;
    public bool HasLayoutError => !string.IsNullOrEmpty(LayoutError);
    public IAsyncRelayCommand SyncLayoutCommand => Preferences.SaveCommand;
    public IAsyncRelayCommand RetryLayoutCommand => Preferences.RetryCommand;

    public Task RefreshPreferencesAsync() => Preferences.InvalidateAsync();

    public void SortBy(TColumn column)
    {
        if (!CanCustomize || !Enum.IsDefined(column))
        {
            return;
        }

        // Choosing the current sort column flips the direction, and any other column starts
        // ascending. With A ascending, SortBy(A) gives A descending, SortBy(A) again gives
        // ascending, and SortBy(B) gives B ascending.
        Preferences.Change(Layout with
        {
            SortBy = column,
            SortDescending = EqualityComparer<TColumn>.Default.Equals(Layout.SortBy, column)
                && !Layout.SortDescending,
        });

        // The refresh is started without being awaited, so SortBy returns before the page reloads.
        _ = RefreshLayoutPageAsync();
    }

    public void SetColumnOrder(IEnumerable<TColumn> columns)
    {
        var order = columns.ToArray();
        var proposed = Layout with { ColumnOrder = order };
        if (CanCustomize
            && proposed.IsValid()
            && !Layout.ColumnOrder.SequenceEqual(order))
        {
            Preferences.Change(proposed);
        }
    }

    /// <summary>Shows or hides one column; hiding the last visible column is ignored.</summary>
    public void SetColumnVisible(TColumn column, bool visible)
    {
        // Distinct stops a column that is already visible from being listed twice.
        var shown = visible
            ? Layout.VisibleColumns.Append(column).Distinct().ToArray()
            : Layout.VisibleColumns.Where(item => !EqualityComparer<TColumn>.Default.Equals(item, column)).ToArray();
        var proposed = Layout with { VisibleColumns = shown };
        if (CanCustomize && shown.Length > 0 && proposed.IsValid() && !Layout.VisibleColumns.SequenceEqual(shown))
            Preferences.Change(proposed);
    }

    [RelayCommand]
    private void ResetLayout()
    {
        if (!CanCustomize)
        {
            return;
        }

        Preferences.Change(new TLayout());
        _ = RefreshLayoutPageAsync();
    }

    public void SetColumnWidths(IReadOnlyDictionary<TColumn, double> widths)
    {
        // Widths are compared after rounding to one decimal, so an incoming 120.04 against a
        // stored 120.0 counts as unchanged. An empty dictionary also returns here, because All is
        // true when there are no entries.
        if (!CanCustomize
            || !ListColumnWidths.IsValid(widths)
            || widths.All(pair => Layout.ColumnWidths.TryGetValue(pair.Key, out var width)
                && width == Math.Round(pair.Value, 1)))
        {
            return;
        }

        Preferences.Change(Layout with
        {
            ColumnWidths = ListColumnWidths.Merge(Layout.ColumnWidths, widths),
        });
    }

    [RelayCommand]
    private void ResetColumnWidths()
    {
        // Skipped when no widths are stored, so an already reset layout raises no change.
        if (CanCustomize && Layout.ColumnWidths.Count > 0)
        {
            Preferences.Change(Layout with { ColumnWidths = new() });
        }
    }
}
