/*
 * Contact details for a job, optionally tied to customer records, with a free-text address and
 * optional structured postal address details.
 */
using System.Text.Json.Serialization;
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobContactDto
{
    public Guid? CustomerId { get; init; }
    public Guid? ContactCustomerId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Address { get; init; }

    /// <summary>
    /// Omitted from the serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AddressDetailsDto? PostalAddressDetails { get; init; }
}
