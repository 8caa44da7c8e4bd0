/*
 * Describes a job's content: contact, text fields, line items, work setting, service address, and
 * optional due and appointment dates and times with a time zone id. Strings, the contact and the
 * item list are initialised to empty values rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobDetailsDto
{
    public JobContactDto Contact { get; init; } = new();

    public string Title { get; init; } = string.Empty;

    public string CustomerReference { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public IReadOnlyList<JobItemDto> Items { get; init; } = Array.Empty<JobItemDto>();

    public JobWorkSetting WorkSetting { get; init; }

    public string ServiceAddress { get; init; } = string.Empty;

    /// <summary>
    /// Left out of serialized JSON when null, so the structured address appears only when set;
    /// ServiceAddress is a separate plain string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AddressDetailsDto? ServiceAddressDetails { get; init; }

    /// <summary>
    /// Date and time parts are separate nullable values, so either can be absent while the other is
    /// set.
    /// </summary>
    public DateOnly? DueDate { get; init; }

    public TimeOnly? DueTime { get; init; }

    public DateOnly? AppointmentDate { get; init; }

    public TimeOnly? AppointmentTime { get; init; }

    public string TimeZoneId { get; init; } = string.Empty;
}
