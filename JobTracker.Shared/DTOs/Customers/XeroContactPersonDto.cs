/*
 * One person attached to a contact, identified by a numbered slot.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record XeroContactPersonDto
{
    public int     Slot           { get; init; }
    public string? FirstName      { get; init; }
    public string? LastName       { get; init; }
    public string? Email          { get; init; }
    /// <summary>
    /// IncludeInEmail is stored as free text rather than a bool.
    /// </summary>
    public string? IncludeInEmail { get; init; }
}
