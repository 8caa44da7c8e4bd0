namespace CyvaTia.UI.Avalonia.AddressPicker.Models;

/// <summary>
/// Represents a request to retrieve address suggestions.
/// </summary>
/// <param name="SearchText">Normalized text provided by the user.</param>
/// <param name="SessionToken">
/// Optional opaque token used by providers such as Google Maps to group keystrokes within a single
/// user session. Consumers should persist and reuse this value until a selection is committed.
/// </param>
/// <param name="Context">Additional biasing signals.</param>
public sealed record AddressSearchRequest(string SearchText, string? SessionToken, AddressSearchContext Context);
