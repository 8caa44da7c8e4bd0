/*
 * Posts address search and resolve requests to the server through the JWT REST client and unwraps
 * the replies. Each method rejects a null request before any network call. It turns an
 * unsuccessful response into an InvalidOperationException with a fixed message, so callers catch
 * one exception type instead of checking response flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.Networking.JwtRestClient.Interfaces;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations;

/// <summary>
/// Searches and resolves addresses through the server.
/// </summary>
public sealed class OrganizationAddressClientService : IOrganizationAddressClientService
{
    /// <summary>
    /// The only collaborator: both methods post through it and read IsSuccess and Data from what it
    /// returns.
    /// </summary>
    private readonly IJwtRestClient _rest;

    public OrganizationAddressClientService(IJwtRestClient rest)
    {
        _rest = rest;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<OrganizationAddressSuggestionDto>> SearchAsync(OrganizationAddressSearchRequestDto request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await _rest.PostAsync<List<OrganizationAddressSuggestionDto>>(
            "/api/organizations/address/search",
            request,
            cancellationToken).ConfigureAwait(false);

        // A successful reply with no body is treated like a failure, so callers get a non-null
        // list, which may be empty.
        if (!response.IsSuccess || response.Data is null)
            throw new InvalidOperationException("Address search is unavailable.");

        return response.Data;
    }

    /// <inheritdoc/>
    public async Task<OrganizationAddressDto> ResolveAsync(OrganizationAddressResolveRequestDto request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await _rest.PostAsync<OrganizationAddressDto>(
            "/api/organizations/address/resolve",
            request,
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccess)
            throw new InvalidOperationException("The selected address could not be loaded.");

        return response.Data;
    }
}
