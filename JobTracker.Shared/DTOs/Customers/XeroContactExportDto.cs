/*
 * Holds a customer count, a count of customers with additional people, and the list of file names
 * produced.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record XeroContactExportDto
{
    public int          CustomerCount               { get; init; }
    public int          CustomersWithAdditionalPeople { get; init; }
    public List<string> Files                       { get; init; } = [ ];
}
