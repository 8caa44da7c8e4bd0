using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Invoices;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Numbering;
using JobTracker.Shared.Printing;
using JobTracker.Shared.Quotes;

namespace JobTracker.Server;

/// <summary>Invoices from a quote version, from completed work or standalone; issue, payments, corrections, void, delete, credit notes and receipts.</summary>
public static class InvoicesArea
{
    private const string Feature = "invoices", View = "invoices.view";

    /// <summary>What a prepared source draws on: the quote version (if any) and the fingerprint of the source as read.</summary>
    private sealed record Plan(QuoteRecord? Quote, QuoteVersionRecord? Version, string Fingerprint);

    public static void Map(RequestRouter router)
    {
        router.On((GetInvoicesRequest r, RequestContext c) => GetInvoices(r, c));
        router.On((GetInvoiceRequest r, RequestContext c) => c.Deny<InvoiceDto>(r.OrganizationId, View, false)
            ?? (Find(c, r.OrganizationId, r.InvoiceId) is { } i ? c.Ok(Dto(c, r.OrganizationId, i)) : NotFound(c)));
        router.On((GetInvoiceDocumentRequest r, RequestContext c) => c.Deny<InvoiceDto>(r.OrganizationId, "invoices.print", false)
            ?? (Find(c, r.OrganizationId, r.InvoiceId) is { } i
                ? r.Receipt && i.IssueDate is null ? Invalid(c, "Issue the invoice before printing a receipt.") : c.Ok(Dto(c, r.OrganizationId, i, r.Receipt))
                : NotFound(c)));
        router.On((PrepareInvoiceRequest r, RequestContext c) => c.Deny<InvoiceDto>(r.OrganizationId, "invoices.create", true, Feature)
            ?? Prepare(c, c.Store.Workspace(r.OrganizationId), r.Source, out _));
        router.On((SaveInvoiceAction r, RequestContext c) => Save(r, c));
        router.On((ChangeInvoiceAction r, RequestContext c) => Change(r, c));
        router.On((SetInvoiceLinkAction r, RequestContext c) => SetLink(r, c));
        router.On((GetInvoiceListPreferencesRequest r, RequestContext c) => Area.GetLayout<InvoiceListPreferencesDto>(c, r.OrganizationId, View));
        router.On((SaveInvoiceListPreferencesAction r, RequestContext c) => Area.SaveLayout(c, r.OrganizationId, View,
            r.ExpectedPreferences, r.Preferences, p => p.IsValid(), WorkspaceChangeKind.PersonalPreferences));
    }

    private static InvoiceRecord? Find(RequestContext c, Guid organizationId, Guid invoiceId) =>
        c.Store.Workspace(organizationId).Invoices.TryGetValue(invoiceId, out var i) && !i.Deleted ? i : null;

    private static CommandResponse<InvoiceDto> NotFound(RequestContext c) => c.Fail<InvoiceDto>(ErrorType.NotFound, "This invoice no longer exists.");

    private static CommandResponse<InvoiceDto> Stale(RequestContext c, string message = "This invoice changed elsewhere. Reload it and try again.") =>
        c.Fail<InvoiceDto>(ErrorType.StateConflict, message);

    private static CommandResponse<InvoiceDto> Invalid(RequestContext c, string message) => c.Fail<InvoiceDto>(ErrorType.Validation, message);

    /// <summary>Reference and title are read from the live job or quote.</summary>
    private static InvoiceLinkDto Link(Workspace w, InvoiceLinkDto l)
    {
        if (l.Kind == InvoiceLinkKind.Job && w.Jobs.TryGetValue(l.RecordId, out var job))
            return l with { Reference = DocumentNumbers.JobReference(job.Number), Title = job.Details.Title };
        if (l.Kind == InvoiceLinkKind.Quote && w.Quotes.TryGetValue(l.RecordId, out var quote))
            return l with { Reference = DocumentNumbers.QuoteReference(quote.Number), Title = quote.Details.Title };
        return l;
    }

    private static InvoiceDto Dto(RequestContext c, Guid organizationId, InvoiceRecord i, bool receipt = false)
    {
        var w = c.Store.Workspace(organizationId);
        var org = Area.Org(c, organizationId);
        return new InvoiceDto
        {
            OrganizationId = organizationId, InvoiceId = i.Id, InvoiceNumber = i.Number, HasPaymentHistory = i.Payments.Count > 0,
            LinkedQuoteVersion = i.SourceQuoteVersion, Revision = i.Revision, Status = i.Status, UpdatedUtc = i.UpdatedUtc, DueDate = i.DueDate,
            Title = i.Details.Title, CustomerName = i.Details.Recipient.Name, CurrencyCode = i.Details.CurrencyCode, Total = i.Totals.Total, Paid = i.Paid,
            SourceFingerprint = i.Fingerprint, CompletionId = i.CompletionId, HasQuoteSource = i.SourceQuoteId is not null || i.CompletionId is not null, IsDeleted = i.Deleted,
            CustomerId = i.CustomerId, ContactCustomerId = i.ContactCustomerId, Details = i.Details, Totals = i.Totals,
            DisplayTaxBasis = w.Settings.DefaultTaxBasis,
            TemplateVersion = w.Templates.GetValueOrDefault(receipt ? DocumentTemplateKind.Receipt : DocumentTemplateKind.Invoice)?.Version!,
            DocumentLogoVersion = org.DocumentLogo?.Version, SupplierName = org.Name, SupplierAddress = org.PrimaryAddress?.FormattedAddress,
            SupplierEmail = org.ContactEmail, SupplierPhone = org.Phone, TaxNumber = w.Settings.Tax.RegistrationNumber,
            IssueDate = i.IssueDate, VoidDate = i.VoidDate, VoidReason = i.VoidReason,
            Links = i.Links.Select(l => Link(w, l)).ToList(), Payments = i.Payments.ToList()
        };
    }

    private static CommandResponse<InvoicePageDto> GetInvoices(GetInvoicesRequest r, RequestContext c)
    {
        if (c.Deny<InvoicePageDto>(r.OrganizationId, View, false) is { } denied) return denied;
        if (Area.Long(r.Search, CustomerLimits.Search) || r.Page < 1) return c.Fail<InvoicePageDto>(ErrorType.Validation, "Check the search text.");
        var w = c.Store.Workspace(r.OrganizationId);
        var search = r.Search?.Trim() ?? string.Empty;
        var number = search.StartsWith("I-", StringComparison.OrdinalIgnoreCase) ? search[2..] : search;
        bool Linked(InvoiceRecord i, InvoiceLinkKind kind, Guid id) => i.Links.Any(l => l.Kind == kind && l.RecordId == id);
        var rows = w.Invoices.Values.Where(i => !i.Deleted
            && (r.Statuses is { } statuses ? statuses.Contains(i.Status) : r.Status is null || i.Status == r.Status)
            && (!r.OutstandingOnly || i.Status is InvoiceStatus.Unpaid or InvoiceStatus.PartlyPaid)
            && (r.JobId is not { } jobId || Linked(i, InvoiceLinkKind.Job, jobId) != r.ExcludeLinked)
            && (r.QuoteId is not { } quoteId || Linked(i, InvoiceLinkKind.Quote, quoteId) != r.ExcludeLinked)
            && (search.Length == 0 || i.Number.Contains(number, StringComparison.OrdinalIgnoreCase) || Area.Has(i.Details.Title, search)
                || Area.Has(i.Details.Recipient.Name, search) || Area.Has(i.Details.Recipient.Email, search)));
        Func<InvoiceRecord, object?> key = r.SortBy switch
        {
            InvoiceListColumn.Invoice => i => i.Number,
            InvoiceListColumn.Title => i => i.Details.Title,
            InvoiceListColumn.Customer => i => i.Details.Recipient.Name,
            InvoiceListColumn.Status => i => i.Status,
            InvoiceListColumn.Due => i => i.DueDate,
            InvoiceListColumn.Currency => i => i.Details.CurrencyCode,
            InvoiceListColumn.Total => i => i.Totals.Total,
            InvoiceListColumn.Balance => i => i.Status == InvoiceStatus.Void ? 0 : i.Totals.Total - i.Paid,
            _ => i => i.UpdatedUtc
        };
        var (items, more) = Area.Page(Area.Sort(rows, key, r.SortDescending).ThenByDescending(i => i.Number), r.Page);
        return c.Ok(new InvoicePageDto { HasMore = more, Items = items.Select(i => (InvoiceSummaryDto)Dto(c, r.OrganizationId, i)).ToList() });
    }

    private static InvoiceLinkDto QuoteLink(QuoteRecord q, int? sourceVersion = null, int? suppliedVersion = null) =>
        new() { Kind = InvoiceLinkKind.Quote, RecordId = q.Id, QuoteVersion = sourceVersion, SuppliedVersion = suppliedVersion };

    /// <summary>
    /// Builds the unsaved draft for a source (Revision 0), or returns the invoice the source already has (Revision &gt; 0).
    /// A quote source takes a version by InvoiceRules.SelectSource; completed work takes the accepted quote version it drew on,
    /// asking which one when there are several; other job work starts from the job's contact and the pricing settings.
    /// </summary>
    private static CommandResponse<InvoiceDto> Prepare(RequestContext c, Workspace w, InvoiceOriginDto? s, out Plan? plan)
    {
        plan = null;
        if (s is null || !Enum.IsDefined(s.Kind) || !Enum.IsDefined(s.DraftChoice)) return Invalid(c, "Choose what to invoice.");
        var tax = w.Settings.Tax;
        var details = new SalesDocumentDetailsDto
        {
            CurrencyCode = w.Settings.CurrencyCode, TaxLabel = tax.DisplayLabel, TaxRegistered = tax.ChargeTax, TaxRate = tax.SalesRate
        };
        List<InvoiceLinkDto> links = [];
        Guid? customerId = null, contactId = null, completionId = null;
        var choose = false;
        InvoiceRecord? existing;
        if (s.Kind == InvoiceLinkKind.Quote)
        {
            if (c.Deny<InvoiceDto>(w.Id, "quotes.view", false) is { } denied) return denied;
            if (!w.Quotes.TryGetValue(s.RecordId, out var q)) return c.Fail<InvoiceDto>(ErrorType.NotFound, "The quote no longer exists.");
            if (q.Revision != s.Revision) return Stale(c, "The quote changed. Refresh it before creating an invoice.");
            var chosen = InvoiceRules.SelectSource(q.Issued.Select(v => QuotesArea.Version(w, q, v)), s.QuoteVersion, DateTime.UtcNow);
            if (chosen is null) return Invalid(c, "Choose an accepted or unexpired issued quote version before creating an invoice.");
            var version = q.Issued.First(v => v.Version == chosen.Version);
            existing = w.Invoices.Values.FirstOrDefault(i => i.Active && i.SourceQuoteId == q.Id && i.SourceQuoteVersion == version.Version);
            plan = new Plan(q, version, Area.Hash("quote", q.Id, q.Revision, version.Version, s.DraftChoice));
            details = version.Details with { ValidUntil = null };
            (customerId, contactId) = (q.CustomerId, q.ContactCustomerId);
            links.Add(QuoteLink(q, version.Version));
            links.AddRange(q.Jobs.Select(id => new InvoiceLinkDto { Kind = InvoiceLinkKind.Job, RecordId = id }));
        }
        else
        {
            if (c.Deny<InvoiceDto>(w.Id, "jobs.view", false) is { } denied) return denied;
            if (!w.Jobs.TryGetValue(s.RecordId, out var job)) return c.Fail<InvoiceDto>(ErrorType.NotFound, "The job no longer exists.");
            if (job.Revision != s.Revision) return Stale(c, "The job changed. Refresh it before creating an invoice.");
            links.Add(new InvoiceLinkDto { Kind = InvoiceLinkKind.Job, RecordId = job.Id });
            existing = null;
            (QuoteRecord Quote, QuoteVersionRecord Version)? source = null;
            if (s.CompletionId is { } id)
            {
                if (job.Completions.FirstOrDefault(x => x.CompletionId == id) is not { } completion)
                    return c.Fail<InvoiceDto>(ErrorType.NotFound, "That completion record no longer exists.");
                existing = w.Invoices.Values.FirstOrDefault(i => i.Active && i.CompletionId == id);
                var candidates = completion.StockUsed.GroupBy(u => u.QuoteId).Where(g => w.Quotes.ContainsKey(g.Key))
                    .Select(g => (Quote: w.Quotes[g.Key], Version: w.Quotes[g.Key].Issued.First(v => v.Version == g.Max(u => u.AcceptedVersion)))).ToList();
                if (candidates.Count == 0)
                    candidates = w.Quotes.Values.Where(q => q.Jobs.Contains(job.Id) && q.Accepted is not null).Select(q => (Quote: q, Version: q.Accepted!)).ToList();
                if (candidates.Count > 1 && s.CompletionQuoteId is null)
                {
                    choose = true;
                    links = candidates.Select(x => QuoteLink(x.Quote, suppliedVersion: x.Version.Version)).ToList();
                }
                else if (s.CompletionQuoteId is { } quoteId)
                {
                    if (candidates.All(x => x.Quote.Id != quoteId)) return Invalid(c, "Choose one of the quotes this work drew on.");
                    source = candidates.First(x => x.Quote.Id == quoteId);
                }
                else if (candidates.Count == 1) source = candidates[0];
                if (source is not null || choose) completionId = id;
            }
            plan = new Plan(source?.Quote, source?.Version, Area.Hash("job", job.Id, job.Revision, completionId, source?.Quote.Id, source?.Version.Version));
            if (source is { } from)
            {
                details = from.Version.Details with { ValidUntil = null };
                (customerId, contactId) = (from.Quote.CustomerId, from.Quote.ContactCustomerId);
                links.Add(QuoteLink(from.Quote, suppliedVersion: from.Version.Version));
            }
            else if (!choose)
            {
                var contact = job.Details.Contact;
                details = details with
                {
                    Title = job.Details.Title, Description = job.Details.Description,
                    Recipient = new CustomerSnapshotDto { Name = contact.Name, Phone = contact.Phone, Email = contact.Email, Address = contact.Address, PostalAddressDetails = contact.PostalAddressDetails }
                };
                (customerId, contactId) = (contact.CustomerId, contact.ContactCustomerId);
            }
        }
        if (existing is not null) return c.Ok(Dto(c, w.Id, existing));
        QuoteCalculation.TryCalculatePrices(details, out var totals, out _);
        return c.Ok(new InvoiceDto
        {
            OrganizationId = w.Id, Status = InvoiceStatus.Draft, Title = details.Title, CustomerName = details.Recipient.Name, CurrencyCode = details.CurrencyCode,
            Total = totals.Total, SourceFingerprint = plan.Fingerprint, ChooseCompletionQuote = choose, CompletionId = completionId,
            RequiresAcceptance = s.Kind == InvoiceLinkKind.Quote && plan.Version!.AcceptedUtc is null, HasQuoteSource = s.Kind == InvoiceLinkKind.Quote,
            CustomerId = customerId, ContactCustomerId = contactId, Details = details, Totals = totals, DisplayTaxBasis = w.Settings.DefaultTaxBasis,
            TemplateVersion = null!, TaxNumber = tax.RegistrationNumber, SupplierName = Area.Org(c, w.Id).Name,
            Links = links.Select(l => Link(w, l)).ToList(), LinkedQuoteVersion = plan.Version?.Version
        });
    }

    private static CommandResponse<InvoiceDto> Save(SaveInvoiceAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<InvoiceDto>(w, r.OperationId) is { } repeat) return repeat;
        var found = w.Invoices.TryGetValue(r.InvoiceId, out var invoice);
        if (c.Deny<InvoiceDto>(r.OrganizationId, found ? "invoices.edit" : "invoices.create", true, Feature) is { } denied) return denied;
        if (found && invoice!.Deleted || !found && r.ExpectedRevision != 0) return NotFound(c);
        if (found && invoice!.Revision != r.ExpectedRevision) return Stale(c);
        if (r.InvoiceId == Guid.Empty) return Invalid(c, "The invoice id is missing.");
        var details = r.Details;
        InvoiceDto? preview = null;
        Plan? plan = null;
        if (!found && r.Source is { } source)
        {
            var prepared = Prepare(c, w, source, out plan);
            if (prepared.Data is not { } draft) return prepared;
            preview = draft;
            if (draft.Revision > 0) return Stale(c, $"This work already has invoice {draft.InvoiceReference}. Open it from the invoices list.");
            if (draft.ChooseCompletionQuote) return Invalid(c, "Choose the quote this completed work drew on.");
            if (draft.SourceFingerprint != r.SourceFingerprint) return Stale(c, "The source changed. Prepare the invoice again.");
            if (plan!.Quote is not null) details = draft.Details;
            if (draft.RequiresAcceptance && !r.AcceptSourceQuote) return Invalid(c, "Accept the quote version before invoicing it.");
            if (draft.RequiresAcceptance && c.Deny<InvoiceDto>(r.OrganizationId, "quotes.accept", true, "quotes") is { } noAccept) return noAccept;
            if (source.DraftChoice == QuoteDraftChoice.Discard && plan.Quote?.Status == QuoteStatus.Draft
                && c.Deny<InvoiceDto>(r.OrganizationId, "quotes.edit", true, "quotes") is { } noDiscard) return noDiscard;
        }
        else if (found && !InvoiceRules.CanEditContents(invoice!.Status, invoice.SourceQuoteId is not null || invoice.CompletionId is not null))
            return Invalid(c, "This invoice's contents can no longer be edited.");
        if (details is null) return Invalid(c, "The invoice details are missing.");
        if (!QuoteCalculation.TryCalculate(details, out var totals, out var error)) return Invalid(c, error);
        foreach (var (id, was) in new[] { (r.CustomerId, invoice?.CustomerId), (r.ContactCustomerId, invoice?.ContactCustomerId) })
            if (id is { } customerId && id != was && id != preview?.CustomerId && id != preview?.ContactCustomerId
                && (!w.Customers.TryGetValue(customerId, out var customer) || !customer.Usable))
                return Invalid(c, "Choose a different active customer.");
        var references = found ? [] : (r.References ?? []).Where(l => l is not null).ToList();
        if (references.Any(l => l.Kind == InvoiceLinkKind.Job ? !w.Jobs.ContainsKey(l.RecordId) : l.Kind != InvoiceLinkKind.Quote || !w.Quotes.ContainsKey(l.RecordId)))
            return Invalid(c, "A linked job or quote no longer exists.");
        if (r.DueDate is { Year: < 1900 or > 9998 }) return Invalid(c, "Choose a valid due date.");
        if (!found)
        {
            var fromQuote = r.Source?.Kind == InvoiceLinkKind.Quote ? plan?.Quote : null;
            invoice = new InvoiceRecord
            {
                Id = r.InvoiceId, Number = w.NextNumber("I", r.TimeZoneId), Revision = 0, TimeZoneId = string.IsNullOrWhiteSpace(r.TimeZoneId) ? "UTC" : r.TimeZoneId,
                SourceQuoteId = fromQuote?.Id, SourceQuoteVersion = plan?.Version?.Version, CompletionId = preview?.CompletionId,
                Fingerprint = preview?.SourceFingerprint ?? string.Empty
            };
            foreach (var link in (preview?.Links ?? []).Concat(references))
                if (!invoice.Links.Any(l => l.Kind == link.Kind && l.RecordId == link.RecordId))
                    invoice.Links.Add(new InvoiceLinkDto { Kind = link.Kind, RecordId = link.RecordId, QuoteVersion = preview is null ? null : link.QuoteVersion, SuppliedVersion = preview is null ? null : link.SuppliedVersion });
            w.Invoices.Add(invoice.Id, invoice);
            if (plan?.Quote is { } quote)
            {
                if (preview!.RequiresAcceptance)
                {
                    plan.Version!.AcceptedUtc = DateTime.UtcNow;
                    plan.Version.AcceptedByName = c.AccountName;
                    if (quote.Version == plan.Version.Version) quote.Status = QuoteStatus.Accepted;
                }
                if (r.Source!.DraftChoice == QuoteDraftChoice.Discard && quote.Status == QuoteStatus.Draft && quote.Issued.LastOrDefault() is { } last)
                {
                    (quote.Version, quote.Details, quote.Totals) = (last.Version, last.Details, last.Totals);
                    quote.Status = last.DeclinedUtc is not null ? QuoteStatus.Declined : last.AcceptedUtc is not null ? QuoteStatus.Accepted : QuoteStatus.Issued;
                }
                quote.Touch();
                c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Quotes, quote.Id);
            }
            c.Activity(r.OrganizationId, $"Created invoice I-{invoice.Number}.", "invoices.create", details.Title);
        }
        invoice!.Details = details;
        invoice.Totals = totals;
        invoice.CustomerId = r.CustomerId;
        invoice.ContactCustomerId = r.ContactCustomerId;
        invoice.DueDate = r.DueDate;
        return Changed(c, w, invoice, r.OperationId);
    }

    private static CommandResponse<InvoiceDto> Changed(RequestContext c, Workspace w, InvoiceRecord i, Guid operationId, string? activity = null)
    {
        if (i.Status != InvoiceStatus.Void && i.IssueDate is not null)
            i.Status = i.Paid >= i.Totals.Total ? InvoiceStatus.Paid : i.Paid > 0 ? InvoiceStatus.PartlyPaid : InvoiceStatus.Unpaid;
        i.Touch();
        if (activity is not null) c.Activity(w.Id, $"{activity} on invoice I-{i.Number}.", "invoices.view", i.Details.Title);
        c.WorkspaceChanged(w.Id, WorkspaceChangeKind.Invoices, i.Id);
        if (i.SourceQuoteId is { } quoteId) c.WorkspaceChanged(w.Id, WorkspaceChangeKind.Quotes, quoteId);
        return Area.Remember(w, operationId, c.Ok(Dto(c, w.Id, i)));
    }

    private static bool ValidPaymentAmount(decimal amount) => amount > 0 && decimal.Round(amount, 2) == amount && amount <= QuoteLimits.MaximumAmount;

    private static CommandResponse<InvoiceDto> Change(ChangeInvoiceAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<InvoiceDto>(w, r.OperationId) is { } repeat) return repeat;
        if (c.Deny<InvoiceDto>(r.OrganizationId, View, false) is { } denied) return denied;
        if (Find(c, r.OrganizationId, r.InvoiceId) is not { } i) return NotFound(c);
        if (i.Revision != r.ExpectedRevision) return Stale(c);
        var key = r.Action switch
        {
            InvoiceAction.Issue => "invoices.issue", InvoiceAction.RecordPayment => "invoices.payments", InvoiceAction.Void => "invoices.void",
            InvoiceAction.Delete => "invoices.delete", _ => "invoices.correct"
        };
        if (c.Deny<InvoiceDto>(r.OrganizationId, key, true, Feature) is { } noKey) return noKey;
        var note = r.Note?.Trim() ?? string.Empty;
        var today = Area.Today(i.TimeZoneId);
        var payment = r.PaymentId is { } paymentId ? i.Payments.FirstOrDefault(p => p.PaymentId == paymentId && p.ReversedUtc is null) : null;
        var balance = i.Totals.Total - i.Paid;
        switch (r.Action)
        {
            case InvoiceAction.Issue when i.Status == InvoiceStatus.Draft:
                if (!QuoteCalculation.TryCalculate(i.Details, out var totals, out var error)) return Invalid(c, error);
                var due = r.IssueDueDate ?? i.DueDate ?? today.AddDays(14);
                if (due < today) return Invalid(c, "The due date cannot be before the issue date.");
                (i.Totals, i.IssueDate, i.DueDate) = (totals, today, due);
                return Changed(c, w, i, r.OperationId, "Issued");
            case InvoiceAction.RecordPayment when i.Status is InvoiceStatus.Unpaid or InvoiceStatus.PartlyPaid:
                if (!ValidPaymentAmount(r.Amount) || r.Amount > balance || r.PaymentDate is null || note.Length > 200)
                    return Invalid(c, "Enter a payment date and an amount above zero, within the balance, to the cent.");
                i.Payments.Add(new InvoicePaymentDto { PaymentId = Guid.CreateVersion7(), Date = r.PaymentDate.Value, Amount = r.Amount, Reference = note });
                return Changed(c, w, i, r.OperationId, "Recorded a payment");
            case InvoiceAction.ReversePayment when i.Status != InvoiceStatus.Void && payment is not null:
                if (note.Length is 0 or > 500) return Invalid(c, "Enter a reason of up to 500 characters.");
                i.Payments[i.Payments.IndexOf(payment)] = payment with { ReversedUtc = DateTime.UtcNow, ReversalReason = note };
                return Changed(c, w, i, r.OperationId, "Reversed a payment");
            case InvoiceAction.CorrectPayment when i.Status != InvoiceStatus.Void && payment is not null:
                var reason = r.CorrectionReason?.Trim() ?? string.Empty;
                if (reason.Length is 0 or > 500) return Invalid(c, "Enter a reason of up to 500 characters.");
                if (!ValidPaymentAmount(r.Amount) || r.Amount > balance + payment.Amount || r.PaymentDate is null || note.Length > 200)
                    return Invalid(c, "Enter a payment date and an amount above zero, within the balance, to the cent.");
                i.Payments[i.Payments.IndexOf(payment)] = payment with { ReversedUtc = DateTime.UtcNow, ReversalReason = reason };
                i.Payments.Add(new InvoicePaymentDto
                {
                    PaymentId = Guid.CreateVersion7(), Date = r.PaymentDate.Value, Amount = r.Amount, Reference = note, ReplacesPaymentId = payment.PaymentId
                });
                return Changed(c, w, i, r.OperationId, "Corrected a payment");
            case InvoiceAction.Void when i.Status != InvoiceStatus.Void:
                if (note.Length is 0 or > 500) return Invalid(c, "Enter a reason of up to 500 characters.");
                (i.Status, i.VoidDate, i.VoidReason) = (InvoiceStatus.Void, today, note);
                return Changed(c, w, i, r.OperationId, "Voided");
            case InvoiceAction.Delete:
                if (!InvoiceRules.CanDelete(i.Payments.Count > 0)) return Invalid(c, "An invoice with payment history cannot be deleted. Void it instead.");
                i.Deleted = true;
                return Changed(c, w, i, r.OperationId, "Deleted");
            case InvoiceAction.ReversePayment or InvoiceAction.CorrectPayment when payment is null:
                return Stale(c, "That payment was already reversed or no longer exists. Reload the invoice.");
            default:
                return Invalid(c, $"A {i.Status.ToString().ToLowerInvariant()} invoice cannot be changed that way.");
        }
    }

    private static CommandResponse<InvoiceDto> SetLink(SetInvoiceLinkAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<InvoiceDto>(w, r.OperationId) is { } repeat) return repeat;
        if (c.Deny<InvoiceDto>(r.OrganizationId, "invoices.link", true, Feature) is { } denied) return denied;
        if (Find(c, r.OrganizationId, r.InvoiceId) is not { } i) return NotFound(c);
        if (i.Revision != r.ExpectedRevision) return Stale(c);
        if (!InvoiceRules.CanChangeLinks(i.Status)) return Invalid(c, "A void invoice keeps its links.");
        if (!Enum.IsDefined(r.Kind) || (r.Kind == InvoiceLinkKind.Job ? !w.Jobs.ContainsKey(r.RecordId) : !w.Quotes.ContainsKey(r.RecordId)))
            return Invalid(c, "That job or quote no longer exists.");
        var link = i.Links.FirstOrDefault(l => l.Kind == r.Kind && l.RecordId == r.RecordId);
        if (r.Attach == link is not null) return c.Ok(Dto(c, r.OrganizationId, i));
        if (r.Attach) i.Links.Add(new InvoiceLinkDto { Kind = r.Kind, RecordId = r.RecordId });
        else
        {
            if (link!.SuppliedVersion is not null) return Invalid(c, "Completed work stays linked to its invoice.");
            if (!InvoiceRules.CanDetach(i.Status, link.QuoteVersion is not null, i.Payments.Count > 0))
                return Invalid(c, "An invoice with payments keeps its source quote.");
            if (link.QuoteVersion is not null) (i.SourceQuoteId, i.SourceQuoteVersion) = (null, null);
            i.Links.Remove(link);
            if (r.Kind == InvoiceLinkKind.Quote) c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Quotes, r.RecordId);
        }
        if (r.Kind == InvoiceLinkKind.Job) c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs, r.RecordId);
        return Changed(c, w, i, r.OperationId);
    }
}
