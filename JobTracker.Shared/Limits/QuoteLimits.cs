namespace JobTracker.Shared.Limits;

/// <summary>Quote-register validation literals.</summary>
public static class QuoteLimits
{
    public const int Title = 200;
    public const int Name = 200;
    /// <summary>Combined contact text; two adjacent 200-character names still fit.</summary>
    public const int Contact = 500;
    public const int Description = 10_000;
    public const int LineDescription = 1_000;
    /// <summary>
    /// The most lines a single quote can hold.
    /// </summary>
    public const int Lines = 100;
    public const int PageSize = 25;
    /// <summary>Line quantities, costs and discounts remain exact decimals rather than double-precision values, under one conservative uniform amount cap.</summary>
    public const decimal MaximumAmount = 999_999_999m;
}
