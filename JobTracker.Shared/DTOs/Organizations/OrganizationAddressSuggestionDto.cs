/*
 * One address suggestion with primary, secondary and full display text, an optional distance in
 * metres and a wider-search flag.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationAddressSuggestionDto
{
    public string ProviderId { get; init; } = string.Empty;
    public string PrimaryText { get; init; } = string.Empty;
    public string SecondaryText { get; init; } = string.Empty;
    public string FullText { get; init; } = string.Empty;
    public int? DistanceMeters { get; init; }
    public bool WiderSearch { get; init; }
}
