/*
 * Pairs a field's before and after values with an integer job count.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerFieldMatchDto
{
    public string Field { get; init; } = string.Empty;
    public int Jobs { get; init; }
    public string? Before { get; init; }
    public string? After { get; init; }
}
