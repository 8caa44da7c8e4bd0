using System;
using System.Collections.Generic;
using System.Linq;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Limits;

namespace JobTracker.Shared.DTOs.Accounts;

/// <summary>Stores a user's cross-client personal workspace preferences.</summary>
public sealed record PersonalPreferencesDto
{
    /// <summary>Gets the server-assigned sync revision.</summary>
    public long Revision { get; init; }

    /// <summary>Gets the saved job-list preferences.</summary>
    public JobListPreferencesDto JobList { get; init; } = new();

    /// <summary>Gets the saved customer-list preferences.</summary>
    public CustomerListPreferencesDto CustomerList { get; init; } = new();

    /// <summary>Gets the saved inventory-list preferences.</summary>
    public InventoryListPreferencesDto? InventoryList { get; init; }

    /// <summary>Gets the saved quote-list preferences.</summary>
    public QuoteListPreferencesDto? QuoteList { get; init; }

    /// <summary>Gets the saved invoice-list preferences.</summary>
    public InvoiceListPreferencesDto? InvoiceList { get; init; }

    /// <summary>Gets the saved create-job defaults.</summary>
    public JobCreationPreferencesDto JobCreation { get; init; } = new();

    /// <summary>Gets window placements by desktop window kind.</summary>
    public Dictionary<DesktopWindowKind, WindowPlacementDto> WindowLayouts { get; init; } = new();

    /// <summary>Gets saved report-grid layouts by supported Accounts table.</summary>
    public Dictionary<DirectoryGridKind, DirectoryGridLayoutDto> DirectoryGrids { get; init; } = new();

    /// <summary>Evaluates structural and cross-field preference validity.</summary>
    public bool IsValid() => Revision >= 0
        && JobList is not null && JobList.IsValid()
        && CustomerList is not null && CustomerList.IsValid()
        && (InventoryList is null || InventoryList.IsValid())
        && (QuoteList is null || QuoteList.IsValid())
        && (InvoiceList is null || InvoiceList.IsValid())
        && JobCreation is not null
        && JobCreation.DefaultDateOffsetDays is >= 0 and <= JobLimits.MaximumDateOffsetDays
        && WindowLayouts is not null
        && WindowLayouts.All(pair => Enum.IsDefined(pair.Key) && pair.Value is not null && pair.Value.IsValid())
        && DirectoryGrids is not null
        && DirectoryGrids.All(pair => pair.Value is not null && pair.Value.IsValid(pair.Key));
}
