namespace CyvaTia.UI.Avalonia.AddressPicker.Models;

/// <summary>
/// Contextual signals that help bias address retrieval.
/// </summary>
public sealed record AddressSearchContext
{
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? BiasRadiusMeters { get; init; }
    /// <summary>
    /// RegionCodes defaults to an empty list rather than null, so consumers can enumerate it
    /// without a null check when no region hint is given.
    /// </summary>
    public IReadOnlyList<string> RegionCodes { get; init; } = Array.Empty<string>();
    public string? OriginLabel { get; init; }
}
