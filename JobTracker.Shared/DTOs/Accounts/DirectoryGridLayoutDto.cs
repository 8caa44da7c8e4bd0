/*
 * Holds one user's saved layout for one grid: the column order, which columns are shown, the
 * column widths and the sort. Columns gives each grid kind's default column set and order, and an
 * empty array for any kind it does not list. Order and Visible combine the saved arrays with those
 * defaults. IsValid checks the saved values against the same default set. Order and Visible read
 * ColumnOrder and VisibleColumns without null checks, so they depend on the non-null arrays that
 * IsValid requires.
 */
using System.Linq;

namespace JobTracker.Shared.DTOs.Accounts;

/// <summary>Per-user saved report layout for one sortable member, group, or job-panel grid.</summary>
public sealed record DirectoryGridLayoutDto
{
    /// <summary>Returns the default column order for the supported grid.</summary>
    public static DirectoryColumn[] Columns(DirectoryGridKind table) => table switch
    {
        DirectoryGridKind.PermissionGroups => new[]
        {
            DirectoryColumn.Name, DirectoryColumn.Description, DirectoryColumn.MemberCount,
        },
        DirectoryGridKind.Members => new[]
        {
            DirectoryColumn.Name, DirectoryColumn.Email, DirectoryColumn.Position,
            DirectoryColumn.Groups, DirectoryColumn.Phone, DirectoryColumn.Joined,
        },
        DirectoryGridKind.Invitations => new[]
        {
            DirectoryColumn.Email, DirectoryColumn.Status, DirectoryColumn.Position,
            DirectoryColumn.Groups, DirectoryColumn.Expires, DirectoryColumn.InvitedBy,
        },
        DirectoryGridKind.GroupPermissions or DirectoryGridKind.MemberPermissions => new[]
        {
            DirectoryColumn.Permission, DirectoryColumn.EffectiveAccess, DirectoryColumn.Rule,
        },
        DirectoryGridKind.GroupMembers => new[]
        {
            DirectoryColumn.Name, DirectoryColumn.Email, DirectoryColumn.Membership,
        },
        DirectoryGridKind.Activity => new[]
        {
            DirectoryColumn.Date, DirectoryColumn.Actor, DirectoryColumn.Description,
            DirectoryColumn.Permission, DirectoryColumn.Subject, DirectoryColumn.Event,
        },
        DirectoryGridKind.RelatedJobs => new[]
        {
            DirectoryColumn.JobNumber, DirectoryColumn.Title, DirectoryColumn.Customer,
            DirectoryColumn.Status, DirectoryColumn.Link,
        },
        DirectoryGridKind.JobPicker => new[]
        {
            DirectoryColumn.JobNumber, DirectoryColumn.Title, DirectoryColumn.Customer,
            DirectoryColumn.Status,
        },
        DirectoryGridKind.CompletionSupplies => new[]
        {
            DirectoryColumn.Description, DirectoryColumn.Unit,
            DirectoryColumn.Stock, DirectoryColumn.Quantity,
        },
        DirectoryGridKind.CompletionHistory => new[]
        {
            DirectoryColumn.Description, DirectoryColumn.Quantity, DirectoryColumn.Unit,
            DirectoryColumn.Quote, DirectoryColumn.Version,
        },
        DirectoryGridKind.CustomerJobs => new[]
        {
            DirectoryColumn.Date, DirectoryColumn.Title,
            DirectoryColumn.Customer, DirectoryColumn.Status,
        },
        DirectoryGridKind.SalesDocumentLines => new[]
        {
            DirectoryColumn.Description, DirectoryColumn.Quantity, DirectoryColumn.Unit,
            DirectoryColumn.UnitPrice, DirectoryColumn.Discount, DirectoryColumn.LineTax,
            DirectoryColumn.Total,
        },
        _ => System.Array.Empty<DirectoryColumn>(),
    };

    /// <summary>Gets the effective order, with any newly added product columns appended.</summary>
    public DirectoryColumn[] Order(DirectoryGridKind table)
    {
        // The result is built in a list so the saved order can come first and the missing defaults
        // can follow.
        var order = new System.Collections.Generic.List<DirectoryColumn>();
        // Saved columns are copied as they are, so the user's arrangement takes priority. Columns
        // that do not belong to the grid are not removed here; rejecting them is the job of
        // IsValid.
        order.AddRange(ColumnOrder);
        // Except keeps only the default columns not already saved, in default order. For example,
        // a saved order of [Email, Name] on Members becomes [Email, Name, Position, Groups, Phone,
        // Joined]. An empty saved order gives exactly the default order.
        order.AddRange(Columns(table).Except(ColumnOrder));
        // Each call returns a new array, so a caller can change the result without affecting
        // ColumnOrder.
        return order.ToArray();
    }

    /// <summary>True when every saved column, width and the sort column belong to the grid and each width is positive.</summary>
    public bool IsValid(DirectoryGridKind table)
    {
        // For an undefined grid kind, Columns returns an empty set. Any saved column, width key or
        // sort column then fails the Contains checks below.
        var columns = Columns(table);
        // The IsDefined check still rejects an undefined kind when every saved collection is
        // empty, because empty collections pass the All checks. A repeated column fails the
        // Distinct check: [Name, Name] has 1 distinct value but length 2. Each width must be
        // finite and above zero, so NaN, infinity and 0 are rejected. A null SortBy means no sort
        // and is accepted.
        return System.Enum.IsDefined(table)
            && ColumnOrder is not null && ColumnOrder.All(columns.Contains) && ColumnOrder.Distinct().Count() == ColumnOrder.Length
            && VisibleColumns is not null && VisibleColumns.All(columns.Contains) && VisibleColumns.Distinct().Count() == VisibleColumns.Length
            && ColumnWidths is not null && ColumnWidths.All(pair => columns.Contains(pair.Key) && double.IsFinite(pair.Value) && pair.Value > 0)
            && (SortBy is null || columns.Contains(SortBy.Value));
    }

    /// <summary>Gets the effective visible columns.</summary>
    public DirectoryColumn[] Visible(DirectoryGridKind table) => VisibleColumns.Length > 0
        ? VisibleColumns
        : table switch
        {
            DirectoryGridKind.Members => new[]
            {
                DirectoryColumn.Name, DirectoryColumn.Email, DirectoryColumn.Position,
                DirectoryColumn.Groups,
            },
            DirectoryGridKind.Invitations => new[]
            {
                DirectoryColumn.Email, DirectoryColumn.Status, DirectoryColumn.Groups,
                DirectoryColumn.Expires,
            },
            DirectoryGridKind.Activity => new[]
            {
                DirectoryColumn.Date, DirectoryColumn.Actor, DirectoryColumn.Description,
                DirectoryColumn.Permission,
            },
            _ => Columns(table),
        };

    /// <summary>Gets column display order.</summary>
    public DirectoryColumn[] ColumnOrder { get; init; } = System.Array.Empty<DirectoryColumn>();

    /// <summary>Gets visible columns in order.</summary>
    public DirectoryColumn[] VisibleColumns { get; init; } = System.Array.Empty<DirectoryColumn>();

    /// <summary>Gets a saved width by column.</summary>
    public System.Collections.Generic.Dictionary<DirectoryColumn, double> ColumnWidths { get; init; }
        = new();

    /// <summary>Gets the optional sort column.</summary>
    public DirectoryColumn? SortBy { get; init; }

    /// <summary>Gets whether sorting is descending.</summary>
    public bool SortDescending { get; init; }
}
