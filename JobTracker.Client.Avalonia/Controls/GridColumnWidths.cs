using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Shared.Preferences;

namespace JobTracker.Client.Avalonia.Controls;

// Persists user-resized column widths, keyed by the enum value each column
// carries in its Tag.
internal sealed class GridColumnWidths<T> where T : struct, System.Enum
{
    private readonly WorkspaceDataGrid _grid;
    private readonly Action<IReadOnlyDictionary<T, double>> _save;

    // The widths last installed by Apply; put back when a resize must not be
    // persisted.
    private IReadOnlyDictionary<T, double> _saved = new Dictionary<T, double>();

    // Widths of the resizable columns when a header press began a possible
    // resize.
    private Dictionary<DataGridColumn, double>? _beforeResize;

    // The connection generation at that press. A resize spanning a change of
    // connection is not saved.
    private long? _connectionGeneration;

    public GridColumnWidths(WorkspaceDataGrid grid,
                            Action<IReadOnlyDictionary<T, double>> save)
    {
        _grid = grid;
        _save = save;

        // The grid's resize thumb handles its own pointer events, so handled
        // events are observed too.
        grid.AddHandler(InputElement.PointerPressedEvent, OnPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        grid.AddHandler(InputElement.PointerReleasedEvent, OnReleased,
            RoutingStrategies.Bubble, handledEventsToo: true);

        // Fitting a column saves every visible resizable column at once.
        grid.ColumnFitted += () => SaveWidths(
            _grid.Columns.Where(column => column.IsVisible && column.CanUserResize));

        // A press left armed when the grid unloads would otherwise pair with a later release.
        grid.Unloaded += (_, _) => _beforeResize = null;
    }

    /// <summary>Installs persisted widths; columns without one get none.</summary>
    public void Apply(IReadOnlyDictionary<T, double> widths)
    {
        // Widths being installed are not a user resize, so any armed snapshot is dropped.
        _beforeResize = null;
        _saved = widths;
        foreach (var column in _grid.Columns)
            _grid.ApplyColumnWidth(column,
                column.Tag is T key && widths.TryGetValue(key, out var width)
                    ? width
                    : null);
    }

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        // Every press clears the previous snapshot, so a release only ever pairs with the press
        // before it.
        _beforeResize = null;
        if (!_grid.CanUserResizeColumns || ConnectionGuard.Access?.IsReadOnly == true)
            return;

        // Only a left press on a column header can start a resize.
        if (e.GetCurrentPoint(_grid).Properties.IsLeftButtonPressed
            && e.Source is Control source
            && source.GetSelfAndVisualAncestors().OfType<DataGridColumnHeader>().Any())
        {
            _connectionGeneration = ConnectionGuard.Access?.Generation;
            _beforeResize = _grid.Columns
                .Where(column => column.IsVisible && column.CanUserResize)
                .ToDictionary(column => column, column => column.ActualWidth);
        }
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release with nothing armed ended a sequence that carries no widths.
        var before = _beforeResize;
        if (before is null)
            return;
        _beforeResize = null;

        // A read-only or changed connection keeps the stored widths.
        var access = ConnectionGuard.Access;
        if (access?.IsReadOnly == true || access?.Generation != _connectionGeneration)
        {
            // Reinstalling the saved widths undoes the drag on screen as well as skipping the
            // save.
            Apply(_saved);
            return;
        }

        // A change under half a pixel is treated as a click on the header rather than a resize, so
        // nothing is saved.
        if (!before.Any(pair => System.Math.Abs(pair.Key.ActualWidth - pair.Value) >= 0.5))
            return;

        // Persist what the columns hold now rather than the dragged value.
        SaveWidths(before.Keys);
    }

    private void SaveWidths(IEnumerable<DataGridColumn> columns)
    {
        var widths = new Dictionary<T, double>();
        foreach (var column in columns)
            if (column.Tag is T key && double.IsFinite(column.ActualWidth))
                widths[key] = Math.Clamp(Math.Round(column.ActualWidth, 1), ListColumnWidths.Minimum, ListColumnWidths.Maximum);
        // Columns without an enum Tag or with a non-finite width are skipped; an empty result is
        // not saved.
        if (widths.Count > 0)
            _save(widths);
    }
}
