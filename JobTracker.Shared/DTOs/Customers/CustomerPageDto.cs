/*
 * Holds one page of customers, a page number defaulting to 1, and a more-pages flag.
 */
using System.Collections.Generic;

namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerPageDto
{
    public List<CustomerDto> Items { get; init; } = [];
    public int PageNumber { get; init; } = 1;
    public bool HasMore { get; init; }
}
