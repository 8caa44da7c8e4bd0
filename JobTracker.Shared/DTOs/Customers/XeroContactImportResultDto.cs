/*
 * Holds counts of new and existing contacts, plus lists of new row numbers, review messages and
 * ignored column names.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record XeroContactImportResultDto
{
    public int             NewContacts     { get; init; }
    /// <summary>
    /// Row numbers are stored as long values.
    /// </summary>
    public List<long>      NewRowNumbers   { get; init; } = [ ];
    public int             ExistingContacts { get; init; }
    public List<string>    Review          { get; init; } = [ ];
    public List<string>    IgnoredColumns  { get; init; } = [ ];
}
