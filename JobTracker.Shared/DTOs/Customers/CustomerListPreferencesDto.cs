/*
 * Holds a customer list's column order, visible columns, sort column, sort direction and column
 * widths. By default every enum column appears in declared order, but only two are visible.
 */
using System;
using System.Collections.Generic;
using JobTracker.Shared.Enums.Customers;
using JobTracker.Shared.Preferences;

namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerListPreferencesDto
{
    public CustomerListColumn[] ColumnOrder { get; init; } = Enum.GetValues<CustomerListColumn>();
    public CustomerListColumn[] VisibleColumns { get; init; } = [
        CustomerListColumn.Customer,
        CustomerListColumn.ContactDetails
    ];
    public CustomerListColumn SortBy { get; init; }
    public bool SortDescending { get; init; }

    public Dictionary<CustomerListColumn, double> ColumnWidths { get; init; } = [];

    public CustomerListColumn[] GetColumnOrder()
        => ListColumns.CompleteOrder(ColumnOrder);

    /// <summary>
    /// SortBy defaults to the enum's zero value. The checks short-circuit, so an undefined SortBy
    /// fails before the column arrays or widths are examined.
    /// </summary>
    public bool IsValid()
        => Enum.IsDefined(SortBy)
        && ListColumns.IsValid(ColumnOrder)
        && ListColumns.IsValid(VisibleColumns)
        && ListColumnWidths.IsValid(ColumnWidths);
}
