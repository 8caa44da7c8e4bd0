/*
 * Describes a proposed merge of a duplicate customer into a kept one, with the expected revision
 * of each and the fields that take the duplicate's values.
 */
using System.Collections.Generic;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class PreviewCustomerMergeRequest : IRequestCommand<CommandResponse<CustomerMergePreviewDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid KeptCustomerId { get; init; }
	public Guid DuplicateCustomerId { get; init; }
	public long ExpectedKeptRevision { get; init; }
	public long ExpectedDuplicateRevision { get; init; }
	/// <summary>
	/// Starts as an empty list rather than null.
	/// </summary>
	public List<CustomerMergeField> UseDuplicateFields { get; init; } = [];
}
