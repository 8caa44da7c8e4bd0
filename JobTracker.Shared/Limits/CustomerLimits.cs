/*
 * Numeric bounds for customer fields, Xero import and export, search, paging, and bulk job updates
 * and merges.
 */
namespace JobTracker.Shared.Limits;

/// <summary>Customer directory and bulk-update bounds. Values are a server/client wire contract.</summary>
public static class CustomerLimits
{
    public const int Name = 200;
    public const int XeroImportRows = 10000;
    public const int XeroExportRows = 1000;
    public const int XeroExportBytes = 2000000;
    /// <summary>
    /// 4*1024*1024 is 4,194,304, a little over twice XeroExportBytes of 2,000,000.
    /// </summary>
    public const int XeroImportBytes = 4*1024*1024;
    public const int Phone = 50;
    public const int Email = 254;
    public const int Website = 500;
    public const int AccountReference = 50;
    public const int AddressLine = 500;
    public const int AddressLocality = 255;
    public const int PostalCode = 50;
    public const int Country = 50;
    /// <summary>
    /// Address allows 1000, twice AddressLine's 500.
    /// </summary>
    public const int Address = 1000;
    public const int Notes = 10000;
    public const int Search = 200;
    public const int PageSize = 25;
    public const int MaximumUpdateJobs = 2000;
    /// <summary>
    /// MaximumMergeJobs (10000) is five times MaximumUpdateJobs (2000).
    /// </summary>
    public const int MaximumMergeJobs = 10000;
    public const int MaximumMergeRelationships = 2000;
}
