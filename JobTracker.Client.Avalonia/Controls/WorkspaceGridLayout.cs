/*
 * Connects a DataGrid to layout settings stored elsewhere, identifying each column by the enum
 * value in its Tag. User sorting, reordering and width changes go out through the constructor's
 * callbacks only while canCustomize returns true, which it does when none is given. Apply pushes
 * saved order, visibility, widths and the sort marker back into the columns.
 */
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Controls;

// Applies saved column states and publishes user changes. Programmatic Header writes bypass Sorting; DisplayIndex writes set _applying — neither publishes.
internal sealed class WorkspaceGridLayout<T> where T : struct, Enum
{
    private readonly DataGrid _grid;
    private readonly Func<bool> _canCustomize;
    private readonly Func<T, string> _label;
    private readonly GridColumnWidths<T> _widths;
    private bool _applying;
    public WorkspaceGridLayout(WorkspaceDataGrid grid, Func<T, string> label, Action<T> sort, Action<IEnumerable<T>> order, Action<IReadOnlyDictionary<T, double>> widths, Func<ContextMenu?>? headers, Func<object?, ContextMenu?>? rows, Func<bool>? canCustomize = null)
    {
        _grid = grid;
        _label = label;
        _canCustomize = () => canCustomize?.Invoke() ?? true;
        _widths = new(grid, value => { if (_canCustomize()) widths(value); });
        // The grid's built-in sort is always cancelled, even when customizing is off; a header
        // click only reports the tagged field.
        _grid.Sorting += (_, e) => { e.Handled = true; if (!_canCustomize()) return; if (e.Column.Tag is T field) sort(field); };
        // Reports every column in DisplayIndex order, so columns shown as C, A, B are reported in
        // that sequence.
        _grid.ColumnReordered += (_, _) => { if (!_applying && _canCustomize()) order(grid.Columns.OrderBy(column => column.DisplayIndex).Select(column => (T)column.Tag!)); };
        GridContextMenus.Attach(grid, () => _canCustomize() ? headers?.Invoke() : null, rows);
    }
    public void Apply(T[] order, IReadOnlyCollection<T> visible, IReadOnlyDictionary<T, double> widths, T sort, bool descending, bool showSort = true)
    {
        _applying = true;
        try
        {
            _widths.Apply(widths);
            foreach (var column in _grid.Columns)
                if (column.Tag is T field)
                {
                    // Fields absent from order keep their current DisplayIndex.
                    var index = Array.IndexOf(order, field); if (index >= 0) column.DisplayIndex = index;
                    column.IsVisible = visible.Contains(field);
                    // For example, a label "Name" becomes "Name ↓" when sorted descending, while
                    // other columns show their plain label.
                    column.Header = showSort && EqualityComparer<T>.Default.Equals(field, sort)
                        ? $"{_label(field)} {(descending ? "↓" : "↑")}" : _label(field);
                }
        }
        finally { _applying = false; }
    }
}
