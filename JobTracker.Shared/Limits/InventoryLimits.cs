namespace JobTracker.Shared.Limits;

/// <summary>Inventory defines its own validation literals; it intentionally does not depend on the quotes register.</summary>
public static class InventoryLimits
{
    public const int Name = 200;
    public const int Code = 80;
    public const int Unit = 30;
    public const int Description = 10_000;
    public const int Reason = 1_000;
    public const int Search = 200;
    /// <summary>
    /// Rows per page in inventory lists.
    /// </summary>
    public const int PageSize = 25;
    /// <summary>
    /// Amounts keep up to four fractional digits.
    /// </summary>
    public const int DecimalPlaces = 4;
    /// <summary>A deliberately conservative upper bound for amounts.</summary>
    public const decimal MaximumAmount = 999_999_999m;
}
