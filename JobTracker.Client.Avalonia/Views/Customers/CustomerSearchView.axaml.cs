/*
 * Turns a data grid into a customer search list. It adds typed columns with sort paths and
 * converters, then hands the grid to a shared layout helper whose callbacks pass sort, order and
 * width changes to the view model found in DataContext. When that model's Layout or HasLayoutError
 * changes, or customization is switched, ApplyLayout reapplies either the saved layout or a
 * default one. Left double-clicks and Enter/F2 on rows become open and edit events for the caller,
 * and row menus come from a caller-supplied factory.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Customers;

namespace JobTracker.Client.Avalonia.Views.Customers;

/// <summary>Workspace view for a filtered customer collection.</summary>
public partial class CustomerSearchView : UserControl
{
    /// <summary>
    /// Backing store for EnableLayoutCustomization; it starts false, so a new view shows the
    /// default layout with sorting, reordering and resizing left as set by markup until the caller
    /// sets the property.
    /// </summary>
    private bool _customizeLayout;

    /// <summary>
    /// Assigned only after ConfigureColumns has added every column, so the helper is given the full
    /// column set.
    /// </summary>
    private readonly WorkspaceGridLayout<CustomerListColumn> _gridLayout;

    /// <summary>Raised when a customer row is opened by double-click or Enter.</summary>
    public event Action<CustomerDto>? OpenRequested;

    /// <summary>Raised when editing of the selected customer is requested with F2.</summary>
    public event Action<CustomerDto>? EditRequested;

    /// <summary>
    /// Supplies the row context menu; when null, rows open with no menu.
    /// </summary>
    public Func<CustomerDto, ContextMenu>? RowMenuFactory { get; set; }

    /// <summary>Shows or hides the archive filter.</summary>
    public bool ShowStatusFilter { set => StatusFilter.IsVisible = value; }

    public CustomerSearchView()
    {
        InitializeComponent();
        ConfigureColumns();
        // Each callback goes through Model?, so sort, order and width changes are dropped while
        // DataContext is not a CustomerSearchViewModel. The last lambda reads
        // EnableLayoutCustomization on each call instead of capturing its current value.
        _gridLayout = CustomerList.ConfigureLayout<CustomerListColumn>(
            ColumnLabel,
            key => Model?.SortBy(key),
            order => Model?.SetColumnOrder(order),
            widths => Model?.SetColumnWidths(widths),
            CreateHeaderMenu,
            item => (item as CustomerDto) is { } customer ? RowMenuFactory?.Invoke(customer) : null,
            () => EnableLayoutCustomization);
        // Reapplies the layout whenever either named view-model property changes.
        CustomerList.ObserveLayout<CustomerSearchViewModel>(_ => ApplyLayout(), nameof(CustomerSearchViewModel.Layout), nameof(CustomerSearchViewModel.HasLayoutError));
        // Tunnel routing runs this handler before handlers that bubble from the focused cell, so
        // Enter and F2 reach it first.
        CustomerList.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnCellPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Only a left-button double-click on a row bound to a CustomerDto opens; a single click
        // (ClickCount 1) or a right-button double-click falls through.
        if (e.PointerPressedEventArgs.ClickCount != 2 || !e.PointerPressedEventArgs.GetCurrentPoint(e.Cell).Properties.IsLeftButtonPressed
            || e.Row.DataContext is not CustomerDto customer)
        {
            return;
        }

        e.PointerPressedEventArgs.Handled = true;
        OpenRequested?.Invoke(customer);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The key must come from the grid itself or from a control inside a row, so presses from
        // other parts of the grid, such as column headers, are ignored. A selected customer is
        // also required.
        if (e.Key is not (Key.Enter or Key.F2) || e.Source is not Control source
            || (source != CustomerList && source.FindAncestorOfType<DataGridRow>() is null)
            || DataContext is not CustomerSearchViewModel viewModel || viewModel.Selected is not { } customer)
        {
            return;
        }

        // Marking the key handled keeps the grid from also acting on Enter or F2.
        e.Handled = true;
        if (e.Key == Key.F2) { EditRequested?.Invoke(customer); }
        else { OpenRequested?.Invoke(customer); }
    }

    private CustomerSearchViewModel? Model => DataContext as CustomerSearchViewModel;

    /// <summary>Enables the caller-owned, editable layout used by this record-management workspace.</summary>
    public bool EnableLayoutCustomization
    {
        get => _customizeLayout;
        set
        {
            _customizeLayout = value;
            // Turning customization off also removes the user's ability to sort, reorder and
            // resize columns.
            CustomerList.CanUserSortColumns = value;
            CustomerList.CanUserReorderColumns = value;
            CustomerList.CanUserResizeColumns = value;
            ApplyLayout();
        }
    }

    /// <summary>
    /// Returning null leaves the header without a menu. The visible-columns lambda reads
    /// model.Layout on each call, so the menu reflects later layout changes.
    /// </summary>
    private ContextMenu? CreateHeaderMenu() =>
        EnableLayoutCustomization && Model is { } model
            ? GridContextMenus.Columns(
                ColumnLabel,
                () => model.Layout.VisibleColumns,
                model.SetColumnVisible,
                model.ResetLayoutCommand,
                model.ResetColumnWidthsCommand)
            : null;

    /// <summary>Aligns the shared grid/status controls with this view's own layout capability.</summary>
    private void ApplyLayout()
    {
        if (Model is not { } model)
        {
            return;
        }

        // A layout error is shown only when customization is on, because otherwise the saved
        // layout is not used.
        LayoutStatus.IsVisible = EnableLayoutCustomization && model.HasLayoutError;
        // With customization off, a fresh CustomerListPreferencesDto supplies the default order,
        // visibility, widths and sort, and the model's saved layout is left untouched.
        CustomerListPreferencesDto layout = EnableLayoutCustomization ? model.Layout : new CustomerListPreferencesDto();
        _gridLayout.Apply(layout.GetColumnOrder(), layout.VisibleColumns, layout.ColumnWidths, layout.SortBy, layout.SortDescending, EnableLayoutCustomization);
    }

    /// <summary>Builds the grid's columns separately from their generic visibility/order concern.</summary>
    private void ConfigureColumns()
    {
        // Tag identifies the field for context-menu visibility, order, and width persistence.
        CustomerList.Columns[0].Tag = CustomerListColumn.Customer;
        // The first two columns come from markup. The combined contact column sorts by phone, as
        // the Phone column does.
        CustomerList.Columns[0].SortMemberPath = nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Name);
        CustomerList.Columns[1].Tag = CustomerListColumn.ContactDetails;
        CustomerList.Columns[1].SortMemberPath = nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Phone);
        Column(CustomerListColumn.Phone, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Phone), 150);
        Column(CustomerListColumn.Mobile, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Mobile), 150);
        Column(CustomerListColumn.Email, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Email), 230);
        Column(CustomerListColumn.PostalAddress, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Address), 270);
        Column(CustomerListColumn.StreetAddress, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.StreetAddress), 270);
        Column(CustomerListColumn.Website, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.Website), 220);
        Column(CustomerListColumn.AccountReference, nameof(CustomerDto.Details) + "." + nameof(CustomerDetailsDto.AccountReference), 160);
        // Shows the archived flag as text: true gives "Archived" and false gives "Active".
        Column(CustomerListColumn.Status, nameof(CustomerDto.IsArchived), 100, new FuncValueConverter<bool, string>(
            archived => archived ? "Archived" : "Active"));
        // Created and Updated share one converter, so both timestamps are formatted the same way.
        var dateConverter = new FuncValueConverter<DateTime, string>(JobDateTimeText.LocalTimestamp);
        Column(CustomerListColumn.Created, nameof(CustomerDto.CreatedUtc), 205, dateConverter);
        Column(CustomerListColumn.Updated, nameof(CustomerDto.UpdatedUtc), 205, dateConverter);
    }

    private void Column(CustomerListColumn key, string property, double width, IValueConverter? converter = null) =>
        CustomerList.Columns.Add(GridColumns.Text<CustomerDto>(key, ColumnLabel(key), property, width, converter));

    /// <summary>
    /// Keys without their own label fall back to the enum name, so Phone shows as "Phone" and
    /// Website as "Website".
    /// </summary>
    private static string ColumnLabel(CustomerListColumn key) => key switch
    {
        CustomerListColumn.ContactDetails => "Phone / email",
        CustomerListColumn.PostalAddress => "Postal address",
        CustomerListColumn.StreetAddress => "Street address",
        CustomerListColumn.AccountReference => "Account reference",
        CustomerListColumn.Updated => "Last updated",
        _ => key.ToString()
    };
}
