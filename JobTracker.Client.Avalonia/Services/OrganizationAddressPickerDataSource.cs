/*
 * Adapts the address picker's data source to the organization's address service on the server. The
 * organization id and lookup purpose are fixed when the source is built and go into every request.
 * SearchAsync copies the picker's search text and location bias into the organization request and
 * maps the suggestions back. ResolveAsync turns a chosen suggestion into a full address. ToDto
 * converts a picker selection into the organization address DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.UI.Avalonia.AddressPicker.Models;
using CyvaTia.UI.Avalonia.AddressPicker.Services;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Feeds the address picker from the organization's address lookup on the server, for one lookup
/// purpose.
/// </summary>
public sealed class OrganizationAddressPickerDataSource(
    IOrganizationAddressClientService addresses,
    Guid organizationId,
    AddressLookupPurpose purpose) : IAddressPickerDataSource
{
    public async Task<IReadOnlyList<AddressSuggestion>> SearchAsync(AddressSearchRequest request, CancellationToken cancellationToken = default)
    {
        var context = request.Context;
        // A missing session token is sent as an empty string. The bias point, radius and region
        // codes are copied over, with the region codes in a new collection.
        var found = await addresses.SearchAsync(new OrganizationAddressSearchRequestDto
        {
            OrganizationId = organizationId,
            Purpose = purpose,
            SearchText = request.SearchText,
            SessionToken = request.SessionToken ?? string.Empty,
            Context = new OrganizationAddressSearchContextDto
            {
                Latitude = context.Latitude,
                Longitude = context.Longitude,
                RadiusMeters = context.BiasRadiusMeters,
                RegionCodes = [.. context.RegionCodes]
            }
        }, cancellationToken).ConfigureAwait(false);
        // Suggestions keep the server's order, with each field copied as it is.
        return [.. found.Select(suggestion => new AddressSuggestion
        {
            ProviderId = suggestion.ProviderId,
            PrimaryText = suggestion.PrimaryText,
            SecondaryText = suggestion.SecondaryText,
            FullText = suggestion.FullText,
            DistanceMeters = suggestion.DistanceMeters
        })];
    }

    /// <summary>An unresolved suggestion keeps its text, without a provider id.</summary>
    public async Task<AddressSelection> ResolveAsync(AddressSuggestion suggestion, string sessionToken, CancellationToken cancellationToken = default)
    {
        // The same session token links this resolve to the searches that came before it.
        var address = await addresses.ResolveAsync(new OrganizationAddressResolveRequestDto
        {
            OrganizationId = organizationId,
            Purpose = purpose,
            ProviderId = suggestion.ProviderId,
            SessionToken = sessionToken
        }, cancellationToken).ConfigureAwait(false);
        // With no address from the server, the selection keeps only the suggestion's full text.
        if (address is null)
            return new AddressSelection { FormattedAddress = suggestion.FullText };
        // The provider id and formatted address fall back to the suggestion's own values. For
        // example, a resolved address with a blank FormattedAddress shows the suggestion's
        // FullText.
        return new AddressSelection
        {
            ProviderId = address.ProviderId ?? suggestion.ProviderId,
            FormattedAddress = string.IsNullOrWhiteSpace(address.FormattedAddress) ? suggestion.FullText : address.FormattedAddress,
            AddressLine1 = address.AddressLine1,
            AddressLine2 = address.AddressLine2,
            Locality = address.Locality,
            AdministrativeArea = address.AdministrativeArea,
            PostalCode = address.PostalCode,
            Country = address.Country,
            CountryCode = address.CountryCode,
            Latitude = address.Latitude,
            Longitude = address.Longitude
        };
    }

    /// <summary>
    /// Copies field by field, the reverse of the mapping in ResolveAsync, with no server call.
    /// </summary>
    public static OrganizationAddressDto ToDto(AddressSelection selection) => new()
    {
        ProviderId = selection.ProviderId,
        FormattedAddress = selection.FormattedAddress,
        AddressLine1 = selection.AddressLine1,
        AddressLine2 = selection.AddressLine2,
        Locality = selection.Locality,
        AdministrativeArea = selection.AdministrativeArea,
        PostalCode = selection.PostalCode,
        Country = selection.Country,
        CountryCode = selection.CountryCode,
        Latitude = selection.Latitude,
        Longitude = selection.Longitude
    };
}
