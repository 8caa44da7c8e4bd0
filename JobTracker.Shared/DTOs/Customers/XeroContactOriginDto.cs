/*
 * A contact's name, account number and contact channels, with its people held in a nested list.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record XeroContactOriginDto
{
    public string                     Name          { get; init; } = string.Empty;
    public string?                    AccountNumber { get; init; }
    public string?                    DirectDial    { get; init; }
    public string?                    Fax           { get; init; }
    public string?                    SkypeName     { get; init; }
    /// <summary>
    /// Defaults to an empty list.
    /// </summary>
    public List<XeroContactPersonDto> People        { get; init; } = [ ];
}
