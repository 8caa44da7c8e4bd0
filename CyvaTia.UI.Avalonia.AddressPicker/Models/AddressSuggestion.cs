namespace CyvaTia.UI.Avalonia.AddressPicker.Models;

/// <summary>
/// Represents a single address suggestion returned by an <see cref="Services.IAddressPickerDataSource" />.
/// </summary>
public sealed record AddressSuggestion
{
    public required string ProviderId { get; init; }

    /// <summary>
    /// SecondaryText is not required, so it starts empty to avoid nulls in bound text.
    /// </summary>
    public AddressSuggestion()
    {
        SecondaryText = string.Empty;
    }

    public required string PrimaryText { get; init; }
    public string SecondaryText { get; init; }
    public required string FullText { get; init; }
    public int? DistanceMeters { get; init; }

    /// <summary>
    /// Convenience helper that formats the distance for display purposes only.
    /// </summary>
    public string DistanceText => DistanceMeters switch
    {
        null => string.Empty,
        < 1000 => $"{DistanceMeters.Value:N0} m",
        _ => $"{DistanceMeters.Value / 1000d:N1} km"
    };
}
