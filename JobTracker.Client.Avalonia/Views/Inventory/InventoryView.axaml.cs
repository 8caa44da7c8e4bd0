/*
 * Code-behind for an inventory list: it tags the grid's markup columns, appends more text columns,
 * and hands sorting, column order, widths and visibility back to an InventoryViewModel through a
 * shared grid-layout helper. When the view model's Layout or SalesTax changes, the visible columns
 * and header labels are reapplied, because price labels and one column depend on the tax rate.
 * Catalogue editor windows are opened on request from the view model and tracked per editor, so a
 * repeat request focuses the open window. Enter or an open event from inside a row opens the
 * selected entry.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows.Inventory;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Shared.Enums.Inventory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JobTracker.Client.Avalonia.Views.Inventory;

public partial class InventoryView : UserControl
{
    /// <summary>
    /// Makes sure InitializeAsync runs once even if Loaded fires again when the view is
    /// re-attached.
    /// </summary>
    private bool _initialized;
    private readonly WorkspaceGridLayout<InventoryListColumn> _gridLayout;
    public InventoryViewModel? ViewModel => DataContext as InventoryViewModel;
    /// <summary>
    /// Holds one window per editor view model, and its entry is removed when that window closes.
    /// </summary>
    private readonly Dictionary<CatalogueEditorViewModel, CatalogueEditorWindow> _windows = [];

    public InventoryView()
    {
        InitializeComponent();
        // Columns are tagged and added first, so the full column set exists when ConfigureLayout
        // runs.
        ConfigureColumns();
        _gridLayout = ItemList.ConfigureLayout<InventoryListColumn>(
            ColumnLabel,
            key => ViewModel?.SortBy(key),
            order => ViewModel?.SetColumnOrder(order),
            widths => ViewModel?.SetColumnWidths(widths),
            CreateHeaderMenu,
            item => item is CatalogueRowViewModel entry ? CreateRowMenu(entry) : null,
            null);
        // SalesTax is watched as well as Layout because the inclusive-price column and the price
        // labels depend on the tax rate.
        ItemList.ObserveLayout<InventoryViewModel>(ApplyLayout, nameof(InventoryViewModel.Layout), nameof(InventoryViewModel.SalesTax));
    }

    public InventoryView(InventoryViewModel model) : this()
    {
        DataContext = model;
        model.EditorRequested += async editor =>
        {
            // A second request for the same editor activates the existing window instead of
            // opening a duplicate.
            if (_windows.TryGetValue(editor, out var existing)) { existing.Activate(); return; }
            // If the view's top level is not a Window, the request is dropped and nothing is
            // tracked.
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            var window = new CatalogueEditorWindow(editor);
            _windows.Add(editor, window);
            window.Closed += (_, _) => { _windows.Remove(editor); model.CloseEditor(editor); };
            await window.ShowRememberedAsync(owner);
        };
        // Iterates a snapshot, so the dictionary can change while windows close and each Closed
        // handler removes its entry.
        model.EditorsClosed += () => { foreach (var window in _windows.Values.ToArray()) window.CloseWithoutPrompt(); };
        Loaded += async (_, _) => { if (!_initialized) { _initialized = true; await model.InitializeAsync(); } };
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        // Acts only when the event source sits inside a DataGridRow, so headers and empty grid
        // space do not open anything.
        if (e.Source is Control c && c.GetSelfAndVisualAncestors().OfType<DataGridRow>().Any() && ViewModel is { } model) await model.OpenAsync(model.Selected);
    }

    private async void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ViewModel is not { } model) return;
        // The key is marked handled before the await, so Enter goes no further up the route.
        e.Handled = true;
        await model.OpenAsync(model.Selected);
    }

    private ContextMenu? CreateRowMenu(CatalogueRowViewModel item)
    {
        if (ViewModel is not { } model) return null;
        // Right-clicking a row also selects it, keeping Selected in step with the row the menu
        // acts on.
        model.Selected = item;
        var menu = new ContextMenu();
        var open = new MenuItem
        {
            Header = "Open",
            Command = new AsyncRelayCommand(() => model.OpenAsync(item))
        };
        // Only Open is allowed offline; Edit and Archive/Restore carry no such flag.
        ConnectionGuard.SetAllowOffline(open, true);
        menu.Items.Add(open);
        // Edit appears only for unarchived items, and each action is gated by its own permission
        // key.
        if (!item.Item.IsArchived && model.CanChange("inventory.edit")) menu.Items.Add(new MenuItem { Header = "Edit", Command = new AsyncRelayCommand(() => model.EditAsync(item)) });
        if (model.CanChange(item.Item.IsArchived ? "inventory.restore" : "inventory.archive"))
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = item.Item.IsArchived ? "Restore" : "Archive", Command = new AsyncRelayCommand(() => model.SetArchivedAsync(item)) });
        }
        return menu;
    }

    private ContextMenu? CreateHeaderMenu()
    {
        if (ViewModel is not { } model) return null;
        return GridContextMenus.Columns(ColumnLabel, () => model.Layout.VisibleColumns, model.SetColumnVisible,
            model.ResetLayoutCommand, model.ResetColumnWidthsCommand,
            Enum.GetValues<InventoryListColumn>().Where(key => Available(model, key)));
    }

    /// <summary>
    /// The inclusive price column exists only when the sales rate is above zero; with a rate of 0
    /// it is left out of both the header menu and the layout.
    /// </summary>
    private static bool Available(InventoryViewModel model, InventoryListColumn key) =>
        key != InventoryListColumn.InclusiveSellingPrice || model.SalesTax.SalesRate > 0;

    private void ApplyLayout(InventoryViewModel model)
    {
        var preferences = model.Layout;
        var visible = preferences.VisibleColumns.Where(key => Available(model, key)).ToArray();
        foreach (var column in ItemList.Columns) if (column.Tag is InventoryListColumn key) column.Header = ColumnLabel(key);
        // If filtering leaves nothing visible, for example only InclusiveSellingPrice with a rate
        // of 0, SellingPrice is shown so the grid never has zero columns.
        _gridLayout.Apply(preferences.GetColumnOrder(), visible.Length == 0 ? [InventoryListColumn.SellingPrice] : visible,
            preferences.ColumnWidths, preferences.SortBy, preferences.SortDescending, true);
    }

    private void ConfigureColumns()
    {
        // Index i pairs the i-th markup column with a key and a sort path, so these arrays must
        // follow the markup's column order.
        var keys = new[] { InventoryListColumn.Item, InventoryListColumn.Type, InventoryListColumn.InStock,
            InventoryListColumn.SellingPrice, InventoryListColumn.InclusiveSellingPrice, InventoryListColumn.Status };
        var paths = new[] { "Name", "Kind", "Quantity", "SellingPrice", "InclusiveSellingPrice", "Status" };
        for (var i = 0; i < keys.Length; i++)
        {
            ItemList.Columns[i].Tag = keys[i];
            ItemList.Columns[i].SortMemberPath = paths[i];
        }
        // Extra columns are appended after the six markup columns, each with its binding path and
        // starting width.
        Add(InventoryListColumn.Code, "Code", 140);
        Add(InventoryListColumn.Unit, "Item.Details.Unit", 110);
        Add(InventoryListColumn.CostPrice, "CostPrice", 135);
        Add(InventoryListColumn.ReorderAt, "ReorderAt", 130);
        Add(InventoryListColumn.RestockTo, "RestockTo", 130);
        Add(InventoryListColumn.SuggestedRestock, "SuggestedRestock", 160);
    }

    private void Add(InventoryListColumn key, string path, double width) => ItemList.Columns.Add(GridColumns.Text<CatalogueRowViewModel>(
            key, ColumnLabel(key), path, width, null));

    /// <summary>
    /// With a rate above zero, SellingPrice reads "Price excl." plus the tax label; keys without a
    /// case use their enum name, so Item shows as "Item".
    /// </summary>
    private string ColumnLabel(InventoryListColumn key) => key switch
    {
        InventoryListColumn.InStock => "In stock",
        InventoryListColumn.SellingPrice => ViewModel?.SalesTax is { SalesRate: > 0 } tax ? $"Price excl. {tax.DisplayLabel}" : "Selling price",
        InventoryListColumn.CostPrice => "Cost price",
        InventoryListColumn.InclusiveSellingPrice => $"Price incl. {ViewModel?.SalesTax.DisplayLabel ?? "tax"}",
        InventoryListColumn.ReorderAt => "Reorder at",
        InventoryListColumn.RestockTo => "Restock to",
        InventoryListColumn.SuggestedRestock => "Suggested restock",
        _ => key.ToString()
    };
}
