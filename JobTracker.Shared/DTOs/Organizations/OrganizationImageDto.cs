/*
 * Reports an organization image version, where HasImage is false for a null, empty or whitespace
 * version.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationImageDto
{
    public string? Version { get; init; }
    public bool HasImage => !string.IsNullOrWhiteSpace(Version);
}
