/*
 * A customer's name, contact details and optional structured postal address as an immutable
 * record. Name defaults to an empty string, so it is never null unless it is set to null.
 */
using System.Text.Json.Serialization;

using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Customers;

public record CustomerSnapshotDto
{
    public string                Name                { get; init; } = string.Empty;
    public string?               Phone               { get; init; }
    public string?               Email               { get; init; }
    public string?               Address             { get; init; }

    /// <summary>
    /// When serialized to JSON, PostalAddressDetails is left out entirely if it is null, while the
    /// other nullable properties are still written as null.
    /// </summary>
    [JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull )]
    public AddressDetailsDto?    PostalAddressDetails { get; init; }
}
