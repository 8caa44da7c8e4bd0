/*
 * Carries one field's name with its values before and after a change.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerFieldChangeDto
{
    public string Field { get; init; } = string.Empty;
    public string? Before { get; init; }
    public string? After { get; init; }
}
