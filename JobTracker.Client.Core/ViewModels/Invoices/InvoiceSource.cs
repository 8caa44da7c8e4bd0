namespace JobTracker.Client.Core.ViewModels.Invoices;

using System;
using JobTracker.Shared.Enums.Invoices;

/// <summary>
/// Origin of a non-standalone invoice draft: the organization, the kind of linked record, that
/// record and its revision, plus an optional quote version and completion.
/// </summary>
public sealed record InvoiceSource(
    Guid OrganizationId,
    InvoiceLinkKind Kind,
    Guid RecordId,
    long Revision,
    int? QuoteVersion = null,
    Guid? CompletionId = null);
