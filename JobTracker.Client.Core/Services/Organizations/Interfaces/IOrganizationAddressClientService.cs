using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations.Interfaces;

/// <summary>
/// Client gateway over the server's address proxy. Every call carries the
/// ticket-authenticated address session, never the user's JWT — wire key,
/// session id and ticket all live behind the server.
/// </summary>
public interface IOrganizationAddressClientService
{
    /// <summary>
    /// Free-text search. Suggestions carry an opaque ticket; selecting one
    /// is inert until <see cref="ResolveAsync"/> redeems it.
    /// </summary>
    Task<IReadOnlyList<OrganizationAddressSuggestionDto>> SearchAsync(
        OrganizationAddressSearchRequestDto request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Redeems a suggestion ticket or network identifier (place id wins
    /// when both are sent); <see langword="null"/> when neither resolves.
    /// </summary>
    Task<OrganizationAddressDto?> ResolveAsync(
        OrganizationAddressResolveRequestDto request,
        CancellationToken cancellationToken = default);
}
