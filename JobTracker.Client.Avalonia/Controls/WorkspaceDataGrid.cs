using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// The DataGrid of the workspace lists: rows open on double-click or Enter, and column order,
/// sort and widths follow a saved layout through <see cref="WorkspaceGridLayout{T}"/>.
/// </summary>
public class WorkspaceDataGrid : DataGrid
{
    /// <summary>When set, the grid keeps its column widths in the user's saved layout of that table.</summary>
    public static readonly StyledProperty<DirectoryGridKind?> WidthPreferencesProperty =
        AvaloniaProperty.Register<WorkspaceDataGrid, DirectoryGridKind?>(nameof(WidthPreferences));

    private readonly Dictionary<DataGridColumn, DataGridLength> _defaultWidths = new();
    private Func<object, Task>? _open;
    private bool _widthsConfigured;

    public WorkspaceDataGrid()
    {
        DoubleTapped += OnDoubleTapped;
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        Loaded += (_, _) => ConfigureWidthPreferences();
    }

    protected override Type StyleKeyOverride => typeof(DataGrid);

    public DirectoryGridKind? WidthPreferences
    {
        get => GetValue(WidthPreferencesProperty);
        set => SetValue(WidthPreferencesProperty, value);
    }

    /// <summary>Raised after the user fits a column to its content by double-clicking its header edge.</summary>
    public event Action? ColumnFitted;

    /// <summary>Sets what opening a row does; the row's item is passed in.</summary>
    public void OnOpenRow(Func<object, Task> open) => _open = open;

    internal WorkspaceGridLayout<T> ConfigureLayout<T>(
        Func<T, string> label,
        Action<T> sort,
        Action<IEnumerable<T>> order,
        Action<IReadOnlyDictionary<T, double>> widths,
        Func<ContextMenu?>? headers,
        Func<object?, ContextMenu?>? rows,
        Func<bool>? canCustomize = null) where T : struct, Enum
        => new(this, label, sort, order, widths, headers, rows, canCustomize);

    /// <summary>
    /// Runs <paramref name="apply"/> with the grid's view model now and whenever one of the named
    /// properties changes, following DataContext changes.
    /// </summary>
    public void ObserveLayout<TModel>(Action<TModel> apply, params string[] properties) where TModel : class, INotifyPropertyChanged
    {
        TModel? observed = null;
        void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is TModel model && (string.IsNullOrEmpty(e.PropertyName) || properties.Contains(e.PropertyName)))
                Dispatcher.UIThread.Post(() => apply(model));
        }
        void Attach()
        {
            if (observed is not null) observed.PropertyChanged -= OnChanged;
            observed = DataContext as TModel;
            if (observed is null) return;
            observed.PropertyChanged += OnChanged;
            apply(observed);
        }
        DataContextChanged += (_, _) => Attach();
        Attach();
    }

    /// <summary>Gives a column a saved width, or puts back the width it was declared with when null.</summary>
    public void ApplyColumnWidth(DataGridColumn column, double? width)
    {
        if (!_defaultWidths.ContainsKey(column))
            _defaultWidths[column] = column.Width;
        column.Width = width is { } value ? new DataGridLength(value) : _defaultWidths[column];
    }

    private void ConfigureWidthPreferences()
    {
        if (_widthsConfigured || WidthPreferences is not { } table || !AppBootstrapper.IsBuilt
            || AppBootstrapper.Services.GetService<DirectoryGridSettings>() is not { } settings)
            return;
        _widthsConfigured = true;
        this.ConfigureWidths(table, settings, _ => { });
    }

    private async void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        var visuals = (e.Source as Visual)?.GetSelfAndVisualAncestors().ToArray() ?? [];
        if (visuals.OfType<DataGridColumnHeader>().Any())
        {
            // The header's own double-click fits the column; the new widths are read after layout.
            Dispatcher.UIThread.Post(() => ColumnFitted?.Invoke(), DispatcherPriority.Background);
            return;
        }

        if (_open is not null && visuals.OfType<DataGridRow>().FirstOrDefault()?.DataContext is { } item)
            await _open(item);
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter opens the selected row unless a cell editor has focus.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || _open is null || SelectedItem is not { } item
            || e.Source is TextBox)
            return;
        e.Handled = true;
        await _open(item);
    }
}
