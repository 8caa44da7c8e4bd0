namespace JobTracker.Shared.Preferences;

public abstract record DocumentListPreferences<TColumn> where TColumn : struct, Enum
{
    private readonly TColumn[] visibleColumns;
    private readonly TColumn sortBy;
    /// <summary>
    /// Visible columns and sort are required by every derived record; everything else has defaults.
    /// </summary>
    protected DocumentListPreferences(TColumn[] visible, TColumn sort) { VisibleColumns = visible; SortBy = sort; }
    /// <summary>
    /// Initialised per instance, so each record starts with every column in declaration order.
    /// </summary>
    private readonly TColumn[] columnOrder = Enum.GetValues<TColumn>();
    /// <summary>The complete column order; defaults to enum-declaration order.</summary>
    public TColumn[] ColumnOrder { get => columnOrder; init => columnOrder = value; }
    /// <summary>One through every column, without duplicates.</summary>
    public TColumn[] VisibleColumns { get => visibleColumns; init => visibleColumns = value; }
    public TColumn SortBy { get => sortBy; init => sortBy = value; }
    public bool SortDescending { get => sortDescending; init => sortDescending = value; }
    /// <summary>
    /// Lists sort newest or largest first unless a preference says otherwise.
    /// </summary>
    private readonly bool sortDescending = true;
    /// <summary>User column widths, keyed by the same strongly typed enum as every other list column.</summary>
    public Dictionary<TColumn, double> ColumnWidths { get => columnWidths; init => columnWidths = value; }
    private readonly Dictionary<TColumn, double> columnWidths = [];
    /// <summary>The stored order with any missing columns appended in enum-declaration order.</summary>
    public TColumn[] GetColumnOrder() => ListColumns.CompleteOrder(ColumnOrder);
    /// <summary>
    /// Checks only membership, non-empty and no duplicates; visible columns need not appear in the
    /// stored order.
    /// </summary>
    public bool IsValid() => Enum.IsDefined(SortBy) && ListColumns.IsValid(ColumnOrder) && ListColumns.IsValid(VisibleColumns) && ListColumnWidths.IsValid(ColumnWidths);
}
internal static class ListColumns
{
    public static T[] CompleteOrder<T>(T[] order) where T : struct, Enum
    {
        var completed = new List<T>();
        completed.AddRange(order);
        // Columns already present keep their stored position, e.g. order [C, A] of A, B, C becomes
        // [C, A, B].
        completed.AddRange(Enum.GetValues<T>().Except(order));
        return [.. completed];
    }
    /// <summary>
    /// Rejects null and empty arrays; the length check is a cheap bound before the per-item checks.
    /// </summary>
    public static bool IsValid<T>(T[]? columns) where T : struct, Enum => columns is [_, ..] && columns.Length <= Enum.GetValues<T>().Length && columns.All(Enum.IsDefined) && columns.Distinct().Count() == columns.Length;
}
/// <summary>Explicit user widths, not data-driven desired sizes, keyed by strongly typed list columns.</summary>
public static class ListColumnWidths
{
    /// <summary>The smallest allowed column width.</summary>
    public const double Minimum = 40;
    /// <summary>The largest sane user choice.</summary>
    public const double Maximum = 4096;
    /// <summary>
    /// An empty dictionary is valid, meaning no user widths are set.
    /// </summary>
    public static bool IsValid<T>(IReadOnlyDictionary<T, double> widths) where T : struct, Enum => widths is { Count: var count } && count <= Enum.GetValues<T>().Length && widths.All(pair => Enum.IsDefined(pair.Key) && double.IsFinite(pair.Value) && pair.Value is >= Minimum and <= Maximum);
    /// <summary>Applies changed widths rounded to one decimal; repeated changes to one column are last-write-wins.</summary>
    public static Dictionary<T, double> Merge<T>(IReadOnlyDictionary<T, double> current, IReadOnlyDictionary<T, double> changes) where T : struct, Enum
    {
        // A copy, so the current dictionary is left unchanged.
        var merged = new Dictionary<T, double>(current);
        foreach (var (column, width) in changes)
            merged[column] = Math.Round(width, 1);
        return merged;
    }
}
