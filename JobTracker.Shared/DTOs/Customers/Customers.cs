/*
 * Customer data for moving between layers: CustomerDto wraps the editable CustomerDetailsDto with
 * identity, revision, archive and merge state and builds display text from them, while activity
 * pages carry change histories and paging state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerDetailsDto
{
    public string Name { get; init; } = string.Empty;
    public string? PrimaryFirstName { get; init; }
    public string? PrimaryLastName { get; init; }
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? Website { get; init; }
    public string? AccountReference { get; init; }
    public string? Address { get; init; }
    public AddressDetailsDto? PostalAddressDetails { get; init; }
    public string? StreetAddress { get; init; }
    public AddressDetailsDto? StreetAddressDetails { get; init; }
    public string? Notes { get; init; }
}

public sealed record CustomerDto
{
    public Guid CustomerId { get; init; }
    public Guid OrganizationId { get; init; }
    public long Revision { get; init; }
    public bool IsArchived { get; init; }
    public Guid? MergedIntoCustomerId { get; init; }
    public string? MergedIntoName { get; init; }
    public DateTime? MergedUtc { get; init; }
    /// <summary>
    /// Only MergedIntoCustomerId decides this, so MergedIntoName and MergedUtc do not affect it.
    /// </summary>
    public bool IsMerged => MergedIntoCustomerId.HasValue;
    /// <summary>
    /// Defaults to an empty details record, so DisplayName can read Details.Name when Details is
    /// never set.
    /// </summary>
    public CustomerDetailsDto Details { get; init; } = new();
    public XeroContactOriginDto? XeroOrigin { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }
    /// <summary>
    /// Merged wins over archived, so a customer "Acme" that is both shows "Acme (merged)".
    /// </summary>
    public string DisplayName => Details.Name + (IsMerged ? " (merged)" : IsArchived ? " (archived)" : string.Empty);
    public string ContactSummary => string.Join(" · ", new[] { Details.Phone, Details.Email }.Where(value => !string.IsNullOrWhiteSpace(value)));
}

public sealed record CustomerActivityDto
{
    public Guid ActivityId { get; init; }
    public Guid? RelatedCustomerId { get; init; }
    public string ActorName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public List<CustomerFieldChangeDto> Changes { get; init; } = new();
}

public sealed record CustomerActivityPageDto
{
    public List<CustomerActivityDto> Items { get; init; } = new();
    /// <summary>
    /// Starts at 1, so a page with no number set counts as the first page.
    /// </summary>
    public int PageNumber { get; init; } = 1;
    public bool HasMore { get; init; }
}
