/*
 * Holds a chosen address as a required formatted string plus optional parts and coordinates, and
 * reports it as provider-resolved only when it carries a non-blank provider id.
 */
namespace CyvaTia.UI.Avalonia.AddressPicker.Models;

/// <summary>
/// Represents the fully-materialized result of a user-selected address.
/// </summary>
public sealed record AddressSelection
{
    public string? ProviderId { get; init; }

    public AddressSelection()
    {
    }

    public required string FormattedAddress { get; init; }
    public string? AddressLine1 { get; init; }
    public string? AddressLine2 { get; init; }
    public string? Locality { get; init; }
    public string? AdministrativeArea { get; init; }
    public string? PostalCode { get; init; }
    public string? Country { get; init; }
    public string? CountryCode { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    /// <summary>
    /// A ProviderId that is null, empty or only whitespace, such as " ", makes this false.
    /// </summary>
    public bool IsProviderResolved => !string.IsNullOrWhiteSpace(ProviderId);
}
