using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Printing;
using JobTracker.Shared.Quotes;

namespace JobTracker.Server;

/// <summary>Quotes: drafts and versions (issue, customer decision, revise), links to jobs and customers, stock summary, documents.</summary>
public static class QuotesArea
{
    private const string Feature = "quotes", View = "quotes.view";

    public static void Map(RequestRouter router)
    {
        router.On((GetQuotesRequest r, RequestContext c) => GetQuotes(r, c));
        router.On((GetQuoteRequest r, RequestContext c) => c.Deny<QuoteDto>(r.OrganizationId, View, false)
            ?? (c.Store.Workspace(r.OrganizationId).Quotes.TryGetValue(r.QuoteId, out var q) ? c.Ok(Dto(c, r.OrganizationId, q)) : NotFound(c)));
        router.On((SaveQuoteAction r, RequestContext c) => Save(r, c));
        router.On((ChangeQuoteAction r, RequestContext c) => Change(r, c));
        router.On((SetQuoteJobAction r, RequestContext c) => SetJob(r, c));
        router.On((SetQuoteCustomerAction r, RequestContext c) => SetCustomer(r, c));
        router.On((GetQuoteDocumentRequest r, RequestContext c) => Document(r, c));
        router.On((GetQuoteListPreferencesRequest r, RequestContext c) => Area.GetLayout<QuoteListPreferencesDto>(c, r.OrganizationId, View));
        router.On((SaveQuoteListPreferencesAction r, RequestContext c) => Area.SaveLayout(c, r.OrganizationId, View,
            r.ExpectedPreferences, r.Preferences, p => p.IsValid(), WorkspaceChangeKind.PersonalPreferences));
    }

    private static CommandResponse<QuoteDto> NotFound(RequestContext c) => c.Fail<QuoteDto>(ErrorType.DocumentNotFound, "This quote no longer exists.");

    private static CommandResponse<QuoteDto> Stale(RequestContext c) =>
        c.Fail<QuoteDto>(ErrorType.ConcurrencyConflict, "This quote changed elsewhere. Reload it and try again.");

    private static CommandResponse<QuoteDto> Invalid(RequestContext c, string message) => c.Fail<QuoteDto>(ErrorType.Validation, message);

    public static QuoteVersionDto Version(Workspace w, QuoteRecord q, QuoteVersionRecord v) => new()
    {
        ActiveInvoiceNumber = w.Invoices.Values.FirstOrDefault(i => i.Active && i.SourceQuoteId == q.Id && i.SourceQuoteVersion == v.Version)?.Number,
        Version = v.Version, IssuedUtc = v.IssuedUtc, AcceptedUtc = v.AcceptedUtc, AcceptedByName = v.AcceptedByName, ExpiresUtc = v.ExpiresUtc,
        DeclinedUtc = v.DeclinedUtc, DeclineReason = v.DeclineReason
    };

    public static QuoteDto Dto(RequestContext c, Guid organizationId, QuoteRecord q, QuoteVersionRecord? shown = null)
    {
        var w = c.Store.Workspace(organizationId);
        var current = shown ?? q.Current;
        var stock = q.Accepted is { } accepted ? w.Requirements(q, accepted.Version, accepted.Details) : w.Requirements(q, q.Version, q.Details);
        return new QuoteDto
        {
            QuoteId = q.Id, OrganizationId = organizationId, QuoteNumber = q.Number, Revision = q.Revision, Version = shown?.Version ?? q.Version,
            Status = shown is null ? q.Status : shown.DeclinedUtc is not null ? QuoteStatus.Declined : shown.AcceptedUtc is not null ? QuoteStatus.Accepted : QuoteStatus.Issued,
            CustomerId = q.CustomerId, ContactCustomerId = q.ContactCustomerId,
            Details = (shown?.Details ?? q.Details) with { CustomerName = q.CustomerId is { } id && w.Customers.TryGetValue(id, out var customer) ? customer.Details.Name : null },
            Totals = shown?.Totals ?? q.Totals, CheckedAtUtc = DateTime.UtcNow, CreatedUtc = q.CreatedUtc, UpdatedUtc = q.UpdatedUtc,
            AcceptedUtc = current?.AcceptedUtc, AcceptedByName = current?.AcceptedByName, ExpiresUtc = current?.ExpiresUtc,
            DeclinedUtc = current?.DeclinedUtc, DeclineReason = current?.DeclineReason, StockRequirements = stock.ToList(),
            Jobs = q.Jobs.Where(w.Jobs.ContainsKey).Select(id => w.Jobs[id]).OrderBy(j => j.Number).Select(j => new QuoteJobDto
            {
                JobId = j.Id, JobNumber = j.Number, Title = j.Details.Title, CustomerName = j.Details.Contact.Name,
                CustomerDiffers = j.Details.Contact.CustomerId != q.CustomerId
            }).ToList(),
            Versions = q.Issued.Select(v => Version(w, q, v)).ToList()
        };
    }

    private static QuoteSummaryDto Summary(Guid organizationId, QuoteRecord q) => new()
    {
        QuoteId = q.Id, OrganizationId = organizationId, QuoteNumber = q.Number, Revision = q.Revision, Version = q.Version, Status = q.Status,
        Title = q.Details.Title, RecipientName = q.Details.Recipient.Name, CurrencyCode = q.Details.CurrencyCode, CreatedUtc = q.CreatedUtc,
        UpdatedUtc = q.UpdatedUtc, ExpiresUtc = q.Current?.ExpiresUtc, Total = q.Totals.Total
    };

    private static CommandResponse<QuotePageDto> GetQuotes(GetQuotesRequest r, RequestContext c)
    {
        if (c.Deny<QuotePageDto>(r.OrganizationId, View, false) is { } denied) return denied;
        if (Area.Long(r.Search, CustomerLimits.Search) || r.PageNumber < 1) return c.Fail<QuotePageDto>(ErrorType.Validation, "Check the search text.");
        var w = c.Store.Workspace(r.OrganizationId);
        var search = r.Search?.Trim() ?? string.Empty;
        var number = search.StartsWith("Q-", StringComparison.OrdinalIgnoreCase) ? search[2..] : search;
        HashSet<Guid>? invoiceQuotes = r.InvoiceId is { } i
            ? w.Invoices.TryGetValue(i, out var invoice) && !invoice.Deleted
                ? invoice.Links.Where(l => l.Kind == InvoiceLinkKind.Quote).Select(l => l.RecordId).ToHashSet() : []
            : null;
        var rows = w.Quotes.Values.Where(q =>
            (r.Statuses is { } statuses ? statuses.Contains(q.Status) : r.Status is null || q.Status == r.Status)
            && (invoiceQuotes is null || invoiceQuotes.Contains(q.Id) != r.ExcludeLinked)
            && (r.JobId is not { } jobId || q.Jobs.Contains(jobId) != r.ExcludeLinked)
            && (r.CustomerId is null || q.CustomerId == r.CustomerId || q.ContactCustomerId == r.CustomerId)
            && (search.Length == 0 || q.Number.Contains(number, StringComparison.OrdinalIgnoreCase) || Area.Has(q.Details.Title, search)
                || Area.Has(q.Details.Recipient.Name, search) || Area.Has(q.Details.Recipient.Email, search) || Area.Has(q.Details.Description, search)));
        Func<QuoteRecord, object?> key = r.SortBy switch
        {
            QuoteListColumn.Quote => q => q.Number,
            QuoteListColumn.Title => q => q.Details.Title,
            QuoteListColumn.Recipient => q => q.Details.Recipient.Name,
            QuoteListColumn.Status => q => q.Status,
            QuoteListColumn.Revision => q => q.Version,
            QuoteListColumn.Currency => q => q.Details.CurrencyCode,
            QuoteListColumn.Total => q => q.Totals.Total,
            QuoteListColumn.Created => q => q.CreatedUtc,
            QuoteListColumn.Expires => q => q.Current?.ExpiresUtc,
            _ => q => q.UpdatedUtc
        };
        var (items, more) = Area.Page(Area.Sort(rows, key, r.SortDescending).ThenByDescending(q => q.Number), r.PageNumber);
        return c.Ok(new QuotePageDto { PageNumber = r.PageNumber, HasMore = more, Items = items.Select(q => Summary(r.OrganizationId, q)).ToList() });
    }

    private static string? Customers(Workspace w, Guid? customerId, Guid? contactId, QuoteRecord? q)
    {
        foreach (var (id, was) in new[] { (customerId, q?.CustomerId), (contactId, q?.ContactCustomerId) })
            if (id is { } value && id != was && (!w.Customers.TryGetValue(value, out var customer) || !customer.Usable))
                return "Choose a different active customer.";
        return null;
    }

    private static string? IssueProblem(QuoteDetailsDto details, string? timeZoneId) =>
        !QuoteCalculation.TryCalculate(details, out _, out var error) ? error
        : details.ValidUntil is { } until && until < Area.Today(timeZoneId) ? "The valid-until date has passed. Choose a later date." : null;

    /// <summary>Issues the draft version: it becomes a fixed version that expires at the end of its valid-until day, or 30 days on.</summary>
    private static void Issue(QuoteRecord q, string? timeZoneId)
    {
        var now = DateTime.UtcNow;
        q.Issued.Add(new QuoteVersionRecord
        {
            Version = q.Version, Details = q.Details, Totals = q.Totals, IssuedUtc = now,
            ExpiresUtc = q.Details.ValidUntil is { } day ? TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(new TimeOnly(23, 59, 59)), Area.Zone(timeZoneId)) : now.AddDays(30)
        });
        q.Status = QuoteStatus.Issued;
    }

    private static CommandResponse<QuoteDto> Changed(RequestContext c, Workspace w, QuoteRecord q, Guid operationId, string? activity = null)
    {
        q.Touch();
        if (activity is not null) c.Activity(w.Id, $"{activity} quote Q-{q.Number}.", "quotes.view", q.Details.Title);
        c.WorkspaceChanged(w.Id, WorkspaceChangeKind.Quotes, q.Id);
        return Area.Remember(w, operationId, c.Ok(Dto(c, w.Id, q)));
    }

    private static CommandResponse<QuoteDto> Save(SaveQuoteAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<QuoteDto>(w, r.OperationId) is { } repeat) return repeat;
        var exists = w.Quotes.TryGetValue(r.QuoteId, out var q);
        if (c.Deny<QuoteDto>(r.OrganizationId, exists ? "quotes.edit" : "quotes.create", true, Feature) is { } denied) return denied;
        if (r.IssueOnSave && c.Deny<QuoteDto>(r.OrganizationId, "quotes.issue", true, Feature) is { } noIssue) return noIssue;
        if (!exists && r.ExpectedRevision != 0) return NotFound(c);
        if (exists && q!.Revision != r.ExpectedRevision) return Stale(c);
        if (exists && q!.Status != QuoteStatus.Draft) return Invalid(c, "Only a draft can be edited. Start a new revision first.");
        if (r.QuoteId == Guid.Empty || r.Details is null) return Invalid(c, "The quote details are missing.");
        if (!QuoteCalculation.TryCalculate(r.Details, out var totals, out var error)) return Invalid(c, error);
        if (Area.Long(r.Details.TaxNumber, 50)) return Invalid(c, "Shorten the tax number.");
        if (Customers(w, r.CustomerId, r.ContactCustomerId, q) is { } customerError) return Invalid(c, customerError);
        JobRecord? job = null;
        if (!exists && r.SourceJobId is { } jobId && (!w.Jobs.TryGetValue(jobId, out job) || job.Revision != r.ExpectedJobRevision))
            return c.Fail<QuoteDto>(ErrorType.ConcurrencyConflict, "The job changed elsewhere. Reload it before creating a quote from it.");
        if (r.IssueOnSave && IssueProblem(r.Details, r.TimeZoneId) is { } issueError) return Invalid(c, issueError);
        var before = q;
        q ??= new QuoteRecord { Id = r.QuoteId, Number = w.NextNumber("Q", r.TimeZoneId), Revision = 0 };
        q.Details = r.Details with { CustomerName = null };
        q.Totals = totals;
        if (r.IssueOnSave) Issue(q, r.TimeZoneId);
        q.CustomerId = r.CustomerId;
        q.ContactCustomerId = r.ContactCustomerId;
        if (before is null)
        {
            w.Quotes.Add(q.Id, q);
            if (job is not null)
            {
                q.Jobs.Add(job.Id);
                c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs, job.Id);
            }
        }
        return Changed(c, w, q, r.OperationId, before is null ? "Created" : r.IssueOnSave ? "Issued" : null);
    }

    private static CommandResponse<QuoteDto> Change(ChangeQuoteAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<QuoteDto>(w, r.OperationId) is { } repeat) return repeat;
        if (c.Deny<QuoteDto>(r.OrganizationId, View, false) is { } denied) return denied;
        if (!w.Quotes.TryGetValue(r.QuoteId, out var q)) return NotFound(c);
        if (q.Revision != r.ExpectedRevision) return Stale(c);
        var key = r.Action switch { QuoteAction.Issue => "quotes.issue", QuoteAction.Revise => "quotes.edit", _ => "quotes.accept" };
        if (c.Deny<QuoteDto>(r.OrganizationId, key, true, Feature) is { } noKey) return noKey;
        var current = q.Current;
        switch (r.Action)
        {
            case QuoteAction.Issue when q.Status == QuoteStatus.Draft:
                if (IssueProblem(q.Details, null) is { } error) return Invalid(c, error);
                Issue(q, null);
                return Changed(c, w, q, r.OperationId, "Issued");
            case QuoteAction.Accept or QuoteAction.Decline when q.Status == QuoteStatus.Issued && current is not null:
                if (r.Action == QuoteAction.Accept && current.ExpiresUtc <= DateTime.UtcNow)
                    return Invalid(c, "This quote version has expired. Start a new revision to quote again.");
                if (r.Action == QuoteAction.Accept)
                {
                    current.AcceptedUtc = DateTime.UtcNow;
                    current.AcceptedByName = c.AccountName;
                    q.Status = QuoteStatus.Accepted;
                }
                else
                {
                    current.DeclinedUtc = DateTime.UtcNow;
                    current.DeclineReason = "Declined by the customer.";
                    q.Status = QuoteStatus.Declined;
                }
                c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Inventory);
                return Changed(c, w, q, r.OperationId, r.Action == QuoteAction.Accept ? "Recorded acceptance of" : "Recorded decline of");
            case QuoteAction.Revise when q.Status != QuoteStatus.Draft:
                q.Version = q.Issued.Max(v => v.Version) + 1;
                q.Status = QuoteStatus.Draft;
                return Changed(c, w, q, r.OperationId, "Revised");
            default:
                return Invalid(c, $"A {q.Status.ToString().ToLowerInvariant()} quote cannot be changed that way.");
        }
    }

    private static CommandResponse<QuoteDto> SetJob(SetQuoteJobAction r, RequestContext c)
    {
        if (c.Deny<QuoteDto>(r.OrganizationId, "quotes.link", true, Feature) is { } denied) return denied;
        if (c.Deny<QuoteDto>(r.OrganizationId, "jobs.edit", true, "jobs") is { } noJobs) return noJobs;
        var w = c.Store.Workspace(r.OrganizationId);
        if (!w.Quotes.TryGetValue(r.QuoteId, out var q)) return NotFound(c);
        if (!w.Jobs.TryGetValue(r.JobId, out var job)) return c.Fail<QuoteDto>(ErrorType.DocumentNotFound, "This job no longer exists.");
        if (q.Revision != r.ExpectedQuoteRevision || job.Revision != r.ExpectedJobRevision) return Stale(c);
        if (r.Attach && job.Archived) return Invalid(c, "Restore the job before linking it.");
        if (q.Jobs.Contains(job.Id) == r.Attach) return c.Ok(Dto(c, r.OrganizationId, q));
        if (r.Attach) q.Jobs.Add(job.Id);
        else q.Jobs.Remove(job.Id);
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs, job.Id);
        return Changed(c, w, q, Guid.Empty);
    }

    private static CommandResponse<QuoteDto> SetCustomer(SetQuoteCustomerAction r, RequestContext c)
    {
        if (c.Deny<QuoteDto>(r.OrganizationId, "quotes.link", true, Feature) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (!w.Quotes.TryGetValue(r.QuoteId, out var q)) return NotFound(c);
        if (q.Revision != r.ExpectedRevision) return Stale(c);
        if (Customers(w, r.CustomerId, r.ContactCustomerId, q) is { } error) return Invalid(c, error);
        q.CustomerId = r.CustomerId;
        q.ContactCustomerId = r.ContactCustomerId;
        return Changed(c, w, q, Guid.Empty);
    }

    private static CommandResponse<QuoteDocumentDto> Document(GetQuoteDocumentRequest r, RequestContext c)
    {
        if (c.Deny<QuoteDocumentDto>(r.OrganizationId, "quotes.print", false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (!w.Quotes.TryGetValue(r.QuoteId, out var q)) return c.Fail<QuoteDocumentDto>(ErrorType.DocumentNotFound, "This quote no longer exists.");
        var version = r.Version is { } wanted ? q.Issued.FirstOrDefault(v => v.Version == wanted) : q.Current ?? q.Issued.LastOrDefault();
        if (r.Version is not null && version is null && r.Version != q.Version)
            return c.Fail<QuoteDocumentDto>(ErrorType.DocumentNotFound, "That quote version does not exist.");
        var org = Area.Org(c, r.OrganizationId);
        return c.Ok(new QuoteDocumentDto
        {
            DocumentDateUtc = version?.IssuedUtc ?? DateTime.UtcNow, Quote = Dto(c, r.OrganizationId, q, version), CompanyName = org.Name,
            CompanyAddress = org.PrimaryAddress?.FormattedAddress, CompanyPhone = org.Phone, CompanyEmail = org.ContactEmail, CompanyWebsite = org.WebsiteUrl,
            DocumentLogoVersion = org.DocumentLogo?.Version, DisplayTaxBasis = w.Settings.DefaultTaxBasis,
            TemplateVersion = w.Templates.GetValueOrDefault(DocumentTemplateKind.Quote)?.Version
        });
    }
}
