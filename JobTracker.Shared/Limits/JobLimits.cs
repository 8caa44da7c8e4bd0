/*
 * Numeric bounds for job fields, search text, paging, items per job and date offsets.
 */
namespace JobTracker.Shared.Limits;

/// <summary>Shared field/query bounds for jobs; enforced by the shared client and server.</summary>
public static class JobLimits
{
    public const int Name = 200;
    public const int Title = 200;
    public const int CustomerReference = 120;
    public const int Description = 10000;
    public const int Notes = 10000;
    public const int Phone = 50;
    public const int Email = 254;
    public const int Address = 1000;
    public const int Search = 254;
    /// <summary>
    /// With PageSize 25, MaxPage 100000 reaches at most 2,500,000 rows.
    /// </summary>
    public const int MaxPage = 100000;
    public const int MaxFilteredStaff = 2000;
    public const int PageSize = 25;
    public const int ItemName = 200;
    public const int Items = 100;
    /// <summary>
    /// The default offset of 7 days lies within the 365-day maximum below.
    /// </summary>
    public const int DefaultDateOffsetDays = 7;
    public const int MaximumDateOffsetDays = 365;
}
