using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Jobs;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Permissions;
using JobTracker.Shared.Printing;

namespace JobTracker.Server;

/// <summary>Jobs, quick jobs (intakes), completion and sign-off, item returns, suggestions, job dashboard and job cards.</summary>
public static class JobsArea
{
    private const string Feature = "jobs";

    public static void Map(RequestRouter router)
    {
        router.On((GetJobsRequest r, RequestContext c) => GetJobs(r, c));
        router.On((GetJobRequest r, RequestContext c) => Read(c, r.OrganizationId, r.JobId, JobPermissionKeys.View, job => c.Ok(Dto(c, job))));
        router.On((SaveJobAction r, RequestContext c) => Save(r, c));
        router.On((SetJobStatusAction r, RequestContext c) => SetStatus(r, c));
        router.On((SetJobItemReturnsAction r, RequestContext c) => SetReturns(r, c));
        router.On((SetJobArchivedAction r, RequestContext c) => SetArchived(r, c));
        router.On((SetJobCustomerAction r, RequestContext c) => SetCustomer(r, c));
        router.On((GetJobActivityRequest r, RequestContext c) => Read(c, r.OrganizationId, r.JobId, JobPermissionKeys.View, job =>
        {
            var (items, more) = Area.Page(Enumerable.Reverse(job.Activity), r.PageNumber);
            return c.Ok(new JobActivityPageDto { Items = items, HasMore = more, PageNumber = Math.Max(r.PageNumber, 1) });
        }));
        router.On((GetJobCompletionsRequest r, RequestContext c) => Read(c, r.OrganizationId, r.JobId, JobPermissionKeys.View, job =>
        {
            var (items, more) = Area.Page(Enumerable.Reverse(job.Completions), r.PageNumber);
            return c.Ok(new JobCompletionPageDto { Items = items, HasMore = more, PageNumber = Math.Max(r.PageNumber, 1) });
        }));
        router.On((GetJobStockRequirementsRequest r, RequestContext c) =>
            c.Deny<JobStockRequirementsDto>(r.OrganizationId, "quotes.view", false) ?? Read(c, r.OrganizationId, r.JobId, JobPermissionKeys.View, job =>
            {
                var w = c.Store.Workspace(r.OrganizationId);
                var items = w.Quotes.Values.Where(q => q.Jobs.Contains(job.Id) && q.Accepted is not null)
                    .SelectMany(q => w.Requirements(q, q.Accepted!.Version, q.Accepted.Details)).ToList();
                return c.Ok(new JobStockRequirementsDto { Items = items });
            }));
        router.On((GetJobCardRequest r, RequestContext c) => Read(c, r.OrganizationId, r.JobId, JobPermissionKeys.Print, job => Card(c, job)));
        router.On((GetJobDashboardRequest r, RequestContext c) => Dashboard(r, c));
        router.On((GetJobMembersRequest r, RequestContext c) => c.Deny<JobMembersDto>(r.OrganizationId, JobPermissionKeys.View, false)
            ?? c.Ok(new JobMembersDto
            {
                Members = Area.Org(c, r.OrganizationId).Members.Values
                    .Select(m => new JobMemberDto { AccountId = m.AccountId, DisplayName = Area.Name(c, m.AccountId) ?? string.Empty, PositionTitle = m.PositionTitle })
                    .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList()
            }));
        router.On((GetJobPerformerNamesRequest r, RequestContext c) => c.Deny<JobPerformerNamesDto>(r.OrganizationId, JobPermissionKeys.View, false)
            ?? c.Ok(new JobPerformerNamesDto
            {
                Names = c.Store.Workspace(r.OrganizationId).Jobs.Values.SelectMany(j => j.Completions).Select(x => x.PerformedBy)
                    .Concat(c.Members(r.OrganizationId).Select(m => m.Name)).Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList()
            }));

        router.On((GetJobIntakesRequest r, RequestContext c) => GetIntakes(r, c));
        router.On((GetJobIntakeRequest r, RequestContext c) => c.Deny<JobIntakeDto>(r.OrganizationId, JobPermissionKeys.View, false)
            ?? (c.Store.Workspace(r.OrganizationId).Intakes.TryGetValue(r.IntakeId, out var intake)
                ? c.Ok(Dto(r.OrganizationId, intake)) : c.Fail<JobIntakeDto>(ErrorType.NotFound, "This quick job no longer exists.")));
        router.On((SaveJobIntakeAction r, RequestContext c) => SaveIntake(r, c));
        router.On((SetJobIntakeArchivedAction r, RequestContext c) => SetIntakeArchived(r, c));

        router.On((GetJobItemSuggestionsRequest r, RequestContext c) =>
            c.Has(r.OrganizationId, JobPermissionKeys.View) || c.Has(r.OrganizationId, JobItemPermissionKeys.SuggestionsView)
                ? c.Ok(c.Store.Workspace(r.OrganizationId).Suggestions)
                : c.Deny<JobItemSuggestionsDto>(r.OrganizationId, JobItemPermissionKeys.SuggestionsView, false)!);
        router.On((SaveJobItemSuggestionsAction r, RequestContext c) => SaveSuggestions(r, c));
        router.On((GetJobListPreferencesRequest r, RequestContext c) => Area.GetLayout<JobListPreferencesDto>(c, r.OrganizationId, JobPermissionKeys.View));
        router.On((SaveJobListPreferencesAction r, RequestContext c) => Area.SaveLayout(c, r.OrganizationId, JobPermissionKeys.View,
            r.ExpectedPreferences, r.Preferences, p => p.IsValid(), WorkspaceChangeKind.JobPreferences));
        router.On((GetJobCreationPreferencesRequest r, RequestContext c) =>
            c.Deny<JobCreationPreferencesDto>(r.OrganizationId, JobPermissionKeys.View, false) ?? c.Ok(c.Preferences(r.OrganizationId).JobCreation));
        router.On((SaveJobCreationPreferencesAction r, RequestContext c) => SaveCreation(r, c));
    }

    public static JobDto Dto(RequestContext c, JobRecord j) => new()
    {
        JobId = j.Id, OrganizationId = j.OrganizationId, JobNumber = j.Number, AssignedToAccountId = j.AssignedTo,
        AssignedToName = Area.Name(c, j.AssignedTo), Details = j.Details, AccountedItemIds = j.Accounted.ToArray(), Revision = j.Revision,
        Status = j.Status, IsArchived = j.Archived, CreatedUtc = j.CreatedUtc, UpdatedUtc = j.UpdatedUtc, CreatedByAccountId = j.CreatedBy,
        CompletedUtc = j.CompletedUtc, CompletedByAccountId = j.CompletedBy, SourceNotes = j.SourceNotes
    };

    private static JobIntakeDto Dto(Guid organizationId, IntakeRecord i) => new()
    {
        IntakeId = i.Id, OrganizationId = organizationId, Notes = i.Notes, CreatedByName = i.CreatedByName, Revision = i.Revision,
        IsArchived = i.Archived, CreatedUtc = i.CreatedUtc, ConvertedJobId = i.ConvertedJobId
    };

    private static CommandResponse<T> Read<T>(RequestContext c, Guid organizationId, Guid jobId, string permission, Func<JobRecord, CommandResponse<T>> read) =>
        c.Deny<T>(organizationId, permission, false)
        ?? (c.Store.Workspace(organizationId).Jobs.TryGetValue(jobId, out var job) ? read(job) : c.Fail<T>(ErrorType.NotFound, "This job no longer exists."));

    /// <summary>Looks up a job for a write: NotFound, then a stale ExpectedRevision as Conflict.</summary>
    private static CommandResponse<JobDto>? Writable(RequestContext c, Guid organizationId, Guid jobId, long expected, out JobRecord job)
    {
        if (!c.Store.Workspace(organizationId).Jobs.TryGetValue(jobId, out job!))
            return c.Fail<JobDto>(ErrorType.NotFound, "This job no longer exists.");
        return job.Revision == expected ? null : Stale(c);
    }

    private static CommandResponse<JobDto> Stale(RequestContext c) =>
        c.Fail<JobDto>(ErrorType.Conflict, "This job changed elsewhere. Reload it and try again.");

    private static CommandResponse<JobDto> Invalid(RequestContext c, string message) => c.Fail<JobDto>(ErrorType.Validation, message);

    private static CommandResponse<JobDto> Changed(RequestContext c, JobRecord job, string description, List<JobFieldChangeDto>? changes = null)
    {
        job.Touch();
        job.Activity.Add(new JobActivityDto
        {
            ActivityId = Guid.CreateVersion7(), Description = description, CreatedUtc = DateTime.UtcNow, ActorName = c.AccountName, Changes = changes ?? []
        });
        c.WorkspaceChanged(job.OrganizationId, WorkspaceChangeKind.Jobs, job.Id);
        return c.Ok(Dto(c, job));
    }

    private static void Diff(List<JobFieldChangeDto> changes, JobField field, string? before, string? after, Guid? beforeId = null, Guid? afterId = null)
    {
        if ((before ?? string.Empty) != (after ?? string.Empty) || beforeId != afterId)
            changes.Add(new JobFieldChangeDto { Field = field, Before = before ?? string.Empty, After = after ?? string.Empty, BeforeId = beforeId, AfterId = afterId });
    }

    private static string Schedule(JobDetailsDto d) =>
        string.Join(" ", new object?[] { d.DueDate, d.DueTime, d.AppointmentDate, d.AppointmentTime }.Where(x => x is not null));

    private static string Items(JobDetailsDto d) => string.Join(", ", d.Items.Select(i => i.Name));

    private static CommandResponse<JobPageDto> GetJobs(GetJobsRequest r, RequestContext c)
    {
        if (c.Deny<JobPageDto>(r.OrganizationId, JobPermissionKeys.View, false) is { } denied) return denied;
        if (Area.Long(r.Search, JobLimits.Search) || r.PageNumber is < 1 or > JobLimits.MaxPage || r.StaffIds?.Count > JobLimits.MaxFilteredStaff)
            return c.Fail<JobPageDto>(ErrorType.Validation, "Check the search text and filters.");
        var w = c.Store.Workspace(r.OrganizationId);
        var today = Area.Today(r.TimeZoneId);
        var search = r.Search?.Trim() ?? string.Empty;
        var number = search.StartsWith("J-", StringComparison.OrdinalIgnoreCase) ? search[2..] : search;
        HashSet<Guid>? quoteJobs = r.QuoteId is { } q ? w.Quotes.TryGetValue(q, out var quote) ? quote.Jobs : [] : null;
        HashSet<Guid>? invoiceJobs = r.InvoiceId is { } i
            ? w.Invoices.TryGetValue(i, out var invoice) && !invoice.Deleted
                ? invoice.Links.Where(l => l.Kind == InvoiceLinkKind.Job).Select(l => l.RecordId).ToHashSet() : []
            : null;
        var dates = r.Dates ?? (r.DateFilter == JobDateFilter.All ? null : [r.DateFilter]);
        var rows = w.Jobs.Values.Where(j =>
            (r.Archived is null || j.Archived == r.Archived)
            && (quoteJobs is null || quoteJobs.Contains(j.Id) != r.ExcludeLinked)
            && (invoiceJobs is null || invoiceJobs.Contains(j.Id) != r.ExcludeLinked)
            && (r.CustomerId is null || j.Details.Contact.CustomerId == r.CustomerId || j.Details.Contact.ContactCustomerId == r.CustomerId)
            && (r.WorkSetting is null || j.Details.WorkSetting == r.WorkSetting)
            && (!r.OutstandingItemsOnly || j.Outstanding)
            && (r.Statuses is { } statuses ? statuses.Contains(j.Status) || r.IncludeOutstandingItems && j.Outstanding : r.Status is null || j.Status == r.Status)
            && Assigned(r, c.AccountId, j)
            && (dates is null || dates.Any(d => InDate(d, j, today)))
            && (search.Length == 0 || j.Number.Contains(number, StringComparison.OrdinalIgnoreCase) || Matches(j.Details, search)));
        Func<JobRecord, object?> key = r.SortBy switch
        {
            JobListColumn.Job => j => j.Details.Title,
            JobListColumn.Setting => j => j.Details.WorkSetting,
            JobListColumn.Status => j => j.Status,
            JobListColumn.JobNumber => j => j.Number,
            JobListColumn.Customer => j => j.Details.Contact.Name,
            JobListColumn.Phone => j => j.Details.Contact.Phone,
            JobListColumn.Email => j => j.Details.Contact.Email,
            JobListColumn.JobAddress => j => j.Details.ServiceAddress,
            JobListColumn.PostalAddress => j => j.Details.Contact.Address,
            JobListColumn.Created => j => j.CreatedUtc,
            JobListColumn.Updated => j => j.UpdatedUtc,
            JobListColumn.CustomerReference => j => j.Details.CustomerReference,
            JobListColumn.AssignedTo => j => Area.Name(c, j.AssignedTo),
            _ => j => j.Date?.ToDateTime((j.Details.AppointmentDate is null ? j.Details.DueTime : j.Details.AppointmentTime) ?? TimeOnly.MinValue) ?? DateTime.MaxValue
        };
        var (items, more) = Area.Page(Area.Sort(rows, key, r.SortDescending).ThenBy(j => j.Number), r.PageNumber);
        return c.Ok(new JobPageDto
        {
            Items = items.Select(j => Dto(c, j)).ToList(), PageNumber = r.PageNumber, HasMore = more,
            PendingIntakeCount = w.Intakes.Values.Count(x => !x.Archived && x.ConvertedJobId is null)
        });
    }

    private static bool Matches(JobDetailsDto d, string s) =>
        Area.Has(d.Title, s) || Area.Has(d.Description, s) || Area.Has(d.Notes, s) || Area.Has(d.CustomerReference, s) || Area.Has(d.ServiceAddress, s)
        || Area.Has(d.Contact.Name, s) || Area.Has(d.Contact.Phone, s) || Area.Has(d.Contact.Email, s) || Area.Has(d.Contact.Address, s)
        || d.Items.Any(i => Area.Has(i.Name, s));

    private static bool Assigned(GetJobsRequest r, Guid me, JobRecord j) => r.AssignmentFilter switch
    {
        JobAssignmentFilter.Mine => j.AssignedTo == me,
        JobAssignmentFilter.Unassigned => j.AssignedTo is null,
        JobAssignmentFilter.Member => j.AssignedTo == r.AssignedToAccountId,
        _ => r.StaffIds is null || j.AssignedTo is { } a && r.StaffIds.Contains(a)
             || r.IncludeMine && j.AssignedTo == me || r.IncludeUnassigned && j.AssignedTo is null
    };

    /// <summary>Relative date filters on the job's appointment (else due) date; weeks start on Monday.</summary>
    private static bool InDate(JobDateFilter filter, JobRecord j, DateOnly today)
    {
        if (filter == JobDateFilter.All) return true;
        if (j.Date is not { } d) return false;
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        return filter switch
        {
            JobDateFilter.Today => d == today,
            JobDateFilter.Tomorrow => d == today.AddDays(1),
            JobDateFilter.Yesterday => d == today.AddDays(-1),
            JobDateFilter.ThisWeek => d >= monday && d < monday.AddDays(7),
            JobDateFilter.LastWeek => d >= monday.AddDays(-7) && d < monday,
            JobDateFilter.NextWeek => d >= monday.AddDays(7) && d < monday.AddDays(14),
            JobDateFilter.Overdue => d < today && j.Status == JobStatus.Open,
            JobDateFilter.Upcoming => d > today,
            _ => false
        };
    }

    private static string? Check(JobDetailsDto? d)
    {
        if (d?.Contact is null || d.Items is null) return "The job details are incomplete.";
        if (string.IsNullOrWhiteSpace(d.Title) || d.Title.Length > JobLimits.Title) return "Enter a job title of up to 200 characters.";
        if (Area.Long(d.Contact.Name, JobLimits.Name) || Area.Long(d.Contact.Phone, JobLimits.Phone) || Area.Long(d.Contact.Email, JobLimits.Email)
            || Area.Long(d.Contact.Address, JobLimits.Address) || Area.Long(d.ServiceAddress, JobLimits.Address)
            || Area.Long(d.CustomerReference, JobLimits.CustomerReference) || Area.Long(d.Description, JobLimits.Description)
            || Area.Long(d.Notes, JobLimits.Notes) || !Enum.IsDefined(d.WorkSetting))
            return "Shorten the job details and check the work setting.";
        if (d.Items.Count > JobLimits.Items || d.Items.Any(i => i is null || i.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(i.Name)
                || i.Name.Length > JobLimits.ItemName) || d.Items.DistinctBy(i => i.ItemId).Count() != d.Items.Count)
            return "Use up to 100 items, each with a name of up to 200 characters.";
        return null;
    }

    private static CommandResponse<JobDto> Save(SaveJobAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        var exists = w.Jobs.TryGetValue(r.JobId, out var job);
        if (c.Deny<JobDto>(r.OrganizationId, exists ? JobPermissionKeys.Edit : JobPermissionKeys.Create, true, Feature) is { } denied) return denied;
        if (!exists && r.ExpectedRevision != 0) return c.Fail<JobDto>(ErrorType.NotFound, "This job no longer exists.");
        if (exists && job!.Revision != r.ExpectedRevision) return Stale(c);
        if (exists && (job!.Archived || job.Status != JobStatus.Open)) return Invalid(c, "Only open jobs that are not archived can be edited.");
        if (r.JobId == Guid.Empty) return Invalid(c, "The job id is missing.");
        if (Check(r.Details) is { } error) return Invalid(c, error);
        var d = r.Details with { TimeZoneId = string.IsNullOrWhiteSpace(r.Details.TimeZoneId) ? "UTC" : r.Details.TimeZoneId };
        var assignee = r.Assignment?.AccountId;
        if (assignee is not null && !Area.IsMember(c, r.OrganizationId, assignee)) return Invalid(c, "Assign the job to a current member.");
        if (assignee != job?.AssignedTo && c.Deny<JobDto>(r.OrganizationId, JobPermissionKeys.Assign, true, Feature) is { } noAssign) return noAssign;
        var before = job?.Details.Items ?? [];
        foreach (var (changed, key) in new[]
                 {
                     (d.Items.Any(i => before.All(b => b.ItemId != i.ItemId)), JobItemPermissionKeys.Record),
                     (before.Any(b => d.Items.All(i => i.ItemId != b.ItemId)), JobItemPermissionKeys.Remove),
                     (d.Items.Any(i => before.Any(b => b.ItemId == i.ItemId && b.Name != i.Name)), JobItemPermissionKeys.Edit)
                 })
            if (changed && c.Deny<JobDto>(r.OrganizationId, key, true, Feature) is { } noItems) return noItems;
        foreach (var (id, was) in new[] { (d.Contact.CustomerId, job?.Details.Contact.CustomerId), (d.Contact.ContactCustomerId, job?.Details.Contact.ContactCustomerId) })
            if (id is { } customerId && id != was && (!w.Customers.TryGetValue(customerId, out var customer) || !customer.Usable))
                return Invalid(c, "This customer is no longer available for new jobs.");
        IntakeRecord? intake = null;
        QuoteRecord? quote = null;
        if (!exists && r.SourceIntakeId is { } intakeId)
        {
            if (!w.Intakes.TryGetValue(intakeId, out intake)) return c.Fail<JobDto>(ErrorType.NotFound, "This quick job no longer exists.");
            if (intake.Revision != r.ExpectedIntakeRevision || intake.ConvertedJobId is not null || intake.Archived)
                return c.Fail<JobDto>(ErrorType.Conflict, "This quick job has already become a job or changed elsewhere. Refresh the jobs list.");
        }
        if (!exists && r.SourceQuoteId is { } quoteId)
        {
            if (!w.Quotes.TryGetValue(quoteId, out quote)) return c.Fail<JobDto>(ErrorType.NotFound, "The quote no longer exists.");
            if (quote.Revision != r.ExpectedQuoteRevision) return c.Fail<JobDto>(ErrorType.Conflict, "The quote changed elsewhere. Reload it and try again.");
        }
        if (!exists)
        {
            job = new JobRecord
            {
                Id = r.JobId, OrganizationId = r.OrganizationId, Number = w.NextNumber("J", d.TimeZoneId), CreatedBy = c.AccountId,
                SourceNotes = intake?.Notes, Details = d, AssignedTo = assignee, Revision = 0
            };
            w.Jobs.Add(job.Id, job);
            if (intake is not null)
            {
                intake.ConvertedJobId = job.Id;
                intake.Revision++;
            }
            if (quote is not null)
            {
                quote.Jobs.Add(job.Id);
                quote.Touch();
                c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Quotes, quote.Id);
            }
            c.Activity(r.OrganizationId, $"Created job J-{job.Number}.", JobPermissionKeys.Create, d.Title);
            return Changed(c, job, "Job created");
        }
        var changes = new List<JobFieldChangeDto>();
        var o = job!.Details;
        Diff(changes, JobField.Title, o.Title, d.Title);
        Diff(changes, JobField.Description, o.Description, d.Description);
        Diff(changes, JobField.Notes, o.Notes, d.Notes);
        Diff(changes, JobField.CustomerReference, o.CustomerReference, d.CustomerReference);
        Diff(changes, JobField.CustomerName, o.Contact.Name, d.Contact.Name);
        Diff(changes, JobField.Phone, o.Contact.Phone, d.Contact.Phone);
        Diff(changes, JobField.Email, o.Contact.Email, d.Contact.Email);
        Diff(changes, JobField.CustomerAddress, o.Contact.Address, d.Contact.Address);
        Diff(changes, JobField.Setting, o.WorkSetting.ToString(), d.WorkSetting.ToString());
        Diff(changes, JobField.JobAddress, o.ServiceAddress, d.ServiceAddress);
        Diff(changes, JobField.Schedule, Schedule(o), Schedule(d));
        Diff(changes, JobField.LinkedCustomer, null, null, o.Contact.CustomerId, d.Contact.CustomerId);
        Diff(changes, JobField.LinkedContact, null, null, o.Contact.ContactCustomerId, d.Contact.ContactCustomerId);
        Diff(changes, JobField.Items, Items(o), Items(d));
        Diff(changes, JobField.AssignedTo, Area.Name(c, job.AssignedTo), Area.Name(c, assignee), job.AssignedTo, assignee);
        job.Details = d;
        job.AssignedTo = assignee;
        job.Accounted = job.Accounted.Where(id => d.Items.Any(i => i.ItemId == id)).ToList();
        return Changed(c, job, "Job updated", changes);
    }

    private static CommandResponse<JobDto> SetStatus(SetJobStatusAction r, RequestContext c)
    {
        if (c.Deny<JobDto>(r.OrganizationId, JobPermissionKeys.View, false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (r.Completion is { } repeat && w.Jobs.TryGetValue(r.JobId, out var done) && done.Completions.Any(x => x.CompletionId == repeat.CompletionId))
            return c.Ok(Dto(c, done));
        if (Writable(c, r.OrganizationId, r.JobId, r.ExpectedRevision, out var job) is { } fail) return fail;
        if (job.Archived) return Invalid(c, "Restore this job before changing its status.");
        var (from, to) = (job.Status, r.Status);
        var keys = new List<string>();
        var used = new List<(QuoteRecord Quote, QuoteVersionRecord Version, QuoteLineDto Line, ItemRecord? Item, decimal Quantity)>();
        if (from == JobStatus.Open && to is JobStatus.Completed or JobStatus.Closed && r.Completion is { } completion)
        {
            keys.Add(JobPermissionKeys.Complete);
            if (to == JobStatus.Closed) keys.Add(JobPermissionKeys.Close);
            if (completion.PerformedByAccountId != c.AccountId) keys.Add(JobPermissionKeys.CompleteOnBehalf);
            if (completion.CompletionId == Guid.Empty || string.IsNullOrWhiteSpace(completion.WorkDone) || completion.WorkDone.Length > JobLimits.Description
                || string.IsNullOrWhiteSpace(completion.PerformedBy) || completion.PerformedBy.Length > JobLimits.Name)
                return Invalid(c, "Enter the work completed and who performed it.");
            if (completion.PerformedByAccountId is { } performer && !Area.IsMember(c, r.OrganizationId, performer))
                return Invalid(c, "Choose a current member as the performer.");
            if (completion.AccountedItemIds?.Any(id => job.Details.Items.All(i => i.ItemId != id)) != false)
                return Invalid(c, "Tick only items that belong to this job.");
            foreach (var usage in completion.StockUsage ?? [])
            {
                if (!w.Quotes.TryGetValue(usage.QuoteId, out var quote) || !quote.Jobs.Contains(job.Id)
                    || quote.Issued.FirstOrDefault(v => v.Version == usage.AcceptedVersion && v.AcceptedUtc is not null) is not { } version
                    || version.Details.Lines.FirstOrDefault(l => l.LineId == usage.LineId) is not { } line)
                    return Invalid(c, "Stock can only be taken from accepted quotes linked to this job. Refresh the stock list.");
                if (usage.Quantity <= 0 || decimal.Round(usage.Quantity, 4) != usage.Quantity
                    || usage.Quantity > line.Quantity - w.Supplied(quote.Id, version.Version, line.LineId))
                    return Invalid(c, "Enter a quantity above zero and within the quoted balance, or untick the line.");
                var item = (usage.ItemId ?? line.CatalogueItemId) is { } itemId && w.Items.TryGetValue(itemId, out var found)
                    && found.Details.Kind == CatalogueItemKind.StockedProduct ? found : null;
                if (item is not null && item.Quantity < used.Where(u => u.Item == item).Sum(u => u.Quantity) + usage.Quantity)
                    return Invalid(c, $"There is not enough {item.Details.Name} in stock.");
                used.Add((quote, version, line, item, usage.Quantity));
            }
        }
        else if (from == JobStatus.Open && to == JobStatus.Closed && r.SettledInvoiceId is { } invoiceId)
        {
            keys.Add(JobPermissionKeys.Close);
            var linked = w.Invoices.Values.Where(i => !i.Deleted && i.Links.Any(l => l.Kind == InvoiceLinkKind.Job && l.RecordId == job.Id)).ToList();
            if (linked.All(i => i.Id != invoiceId) || linked.Any(i => i.Status is InvoiceStatus.Draft
                    or InvoiceStatus.Unpaid or InvoiceStatus.PartlyPaid))
                return Invalid(c, "This job still has unsettled invoices.");
        }
        else if (JobWorkflow.CanChangeAfterCompletion(from, to)) keys.Add(to == JobStatus.Open ? JobPermissionKeys.Reopen : JobPermissionKeys.Close);
        else return Invalid(c, from == JobStatus.Open ? "Complete this job before closing it." : $"A {from.ToString().ToLowerInvariant()} job cannot become {to.ToString().ToLowerInvariant()}.");
        foreach (var key in keys)
            if (c.Deny<JobDto>(r.OrganizationId, key, true, Feature) is { } noKey) return noKey;

        var changes = new List<JobFieldChangeDto>();
        Diff(changes, JobField.Status, from.ToString(), to.ToString());
        job.Status = to;
        if (to == JobStatus.Open)
        {
            job.CompletedUtc = null;
            job.CompletedBy = null;
        }
        if (r.Completion is not { } input || from != JobStatus.Open)
            return Changed(c, job, to switch { JobStatus.Open => "Job reopened", JobStatus.Closed => "Job closed", _ => "Job returned for review" }, changes);
        job.CompletedUtc = DateTime.UtcNow;
        job.CompletedBy = c.AccountId;
        Diff(changes, JobField.WorkDone, null, input.WorkDone);
        Diff(changes, JobField.PerformedBy, null, input.PerformedBy);
        job.Accounted = input.AccountedItemIds.Distinct().ToList();
        foreach (var u in used.Where(u => u.Item is not null))
            InventoryArea.Move(c, r.OrganizationId, u.Item!, StockMovementKind.Used, u.Quantity, $"Used on job J-{job.Number}", Guid.CreateVersion7());
        job.Completions.Add(new JobCompletionDto
        {
            CompletionId = input.CompletionId, WorkDone = input.WorkDone.Trim(), PerformedByAccountId = input.PerformedByAccountId,
            RecordedByAccountId = c.AccountId, RecordedUtc = DateTime.UtcNow, PerformedBy = input.PerformedBy.Trim(), RecordedByName = c.AccountName,
            JobRevision = job.Revision + 1,
            StockUsed = used.Select(u => new JobStockUsedDto
            {
                QuoteId = u.Quote.Id, QuoteNumber = u.Quote.Number, AcceptedVersion = u.Version.Version, LineId = u.Line.LineId,
                ItemId = u.Item?.Id, Description = u.Line.Description, Unit = u.Line.Unit, Quantity = u.Quantity
            }).ToList(),
            Items = job.Details.Items.Select(i => new JobCompletionItemDto { ItemId = i.ItemId, Name = i.Name, IsAccountedFor = job.Accounted.Contains(i.ItemId) }).ToList()
        });
        if (used.Count > 0) c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Quotes);
        c.Activity(r.OrganizationId, $"Completed job J-{job.Number}.", JobPermissionKeys.Complete, job.Details.Title);
        return Changed(c, job, to == JobStatus.Closed ? "Job completed and closed" : "Job completed", changes);
    }

    private static CommandResponse<JobDto> SetReturns(SetJobItemReturnsAction r, RequestContext c)
    {
        if (c.Deny<JobDto>(r.OrganizationId, JobItemPermissionKeys.Return, true, Feature) is { } denied) return denied;
        if (Writable(c, r.OrganizationId, r.JobId, r.ExpectedRevision, out var job) is { } fail) return fail;
        if (job.Archived) return Invalid(c, "Restore this job before updating its items.");
        if (r.AccountedItemIds is null || r.AccountedItemIds.Any(id => job.Details.Items.All(i => i.ItemId != id)))
            return Invalid(c, "Tick only items that belong to this job.");
        var changes = new List<JobFieldChangeDto>();
        string Names(IEnumerable<Guid> ids) => string.Join(", ", job.Details.Items.Where(i => ids.Contains(i.ItemId)).Select(i => i.Name));
        Diff(changes, JobField.AccountedItems, Names(job.Accounted), Names(r.AccountedItemIds));
        job.Accounted = r.AccountedItemIds.Distinct().ToList();
        return Changed(c, job, "Item checks updated", changes);
    }

    private static CommandResponse<JobDto> SetArchived(SetJobArchivedAction r, RequestContext c)
    {
        if (c.Deny<JobDto>(r.OrganizationId, r.Archived ? JobPermissionKeys.Archive : JobPermissionKeys.Restore, true, Feature) is { } denied) return denied;
        if (Writable(c, r.OrganizationId, r.JobId, r.ExpectedRevision, out var job) is { } fail) return fail;
        if (job.Archived == r.Archived) return Invalid(c, r.Archived ? "This job is already archived." : "This job is not archived.");
        var changes = new List<JobFieldChangeDto>();
        Diff(changes, JobField.Archived, job.Archived ? "Yes" : "No", r.Archived ? "Yes" : "No");
        job.Archived = r.Archived;
        return Changed(c, job, r.Archived ? "Job archived" : "Job restored", changes);
    }

    private static CommandResponse<JobDto> SetCustomer(SetJobCustomerAction r, RequestContext c)
    {
        if (c.Deny<JobDto>(r.OrganizationId, JobPermissionKeys.Edit, true, Feature) is { } denied) return denied;
        if (Writable(c, r.OrganizationId, r.JobId, r.ExpectedRevision, out var job) is { } fail) return fail;
        if (job.Archived) return Invalid(c, "Restore this job before changing its customer.");
        var w = c.Store.Workspace(r.OrganizationId);
        CustomerRecord? customer = null, contactCustomer = null;
        if (r.CustomerId is { } customerId && (!w.Customers.TryGetValue(customerId, out customer) || !customer.Usable && customerId != job.Details.Contact.CustomerId)
            || r.ContactCustomerId is { } contactId && (!w.Customers.TryGetValue(contactId, out contactCustomer) || !contactCustomer.Usable))
            return Invalid(c, "This customer is no longer available for new jobs.");
        var contact = job.Details.Contact with { CustomerId = r.CustomerId, ContactCustomerId = r.ContactCustomerId };
        if (r.CopyDetails && customer is not null)
            contact = contact with
            {
                Name = customer.Details.Name, Phone = customer.Details.Phone ?? customer.Details.Mobile, Email = customer.Details.Email,
                Address = customer.Details.Address, PostalAddressDetails = customer.Details.PostalAddressDetails
            };
        var changes = new List<JobFieldChangeDto>();
        var o = job.Details.Contact;
        Diff(changes, JobField.LinkedCustomer, null, null, o.CustomerId, contact.CustomerId);
        Diff(changes, JobField.LinkedContact, null, null, o.ContactCustomerId, contact.ContactCustomerId);
        Diff(changes, JobField.CustomerName, o.Name, contact.Name);
        Diff(changes, JobField.Phone, o.Phone, contact.Phone);
        Diff(changes, JobField.Email, o.Email, contact.Email);
        Diff(changes, JobField.CustomerAddress, o.Address, contact.Address);
        job.Details = job.Details with { Contact = contact };
        return Changed(c, job, "Customer changed", changes);
    }

    private static CommandResponse<JobCardDto> Card(RequestContext c, JobRecord job)
    {
        var org = Area.Org(c, job.OrganizationId);
        var w = c.Store.Workspace(job.OrganizationId);
        return c.Ok(new JobCardDto
        {
            Job = Dto(c, job), CompanyName = org.Name, CompanyAddress = org.PrimaryAddress?.FormattedAddress, CompanyPhone = org.Phone,
            CompanyMobile = org.Mobile, CompanyEmail = org.ContactEmail, CompanyWebsite = org.WebsiteUrl, DocumentLogoVersion = org.DocumentLogo?.Version,
            CustomerName = job.Details.Contact.CustomerId is { } id && w.Customers.TryGetValue(id, out var customer) ? customer.Details.Name : null,
            TemplateVersion = w.Templates.GetValueOrDefault(DocumentTemplateKind.JobCard)?.Version
        });
    }

    private static CommandResponse<JobDashboardDto> Dashboard(GetJobDashboardRequest r, RequestContext c)
    {
        if (c.Deny<JobDashboardDto>(r.OrganizationId, JobPermissionKeys.View, false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        var today = Area.Today(r.TimeZoneId);
        var open = w.Jobs.Values.Where(j => !j.Archived && j.Status == JobStatus.Open).ToList();
        long Count(JobDateFilter filter) => open.Count(j => InDate(filter, j, today));
        return c.Ok(new JobDashboardDto
        {
            LocalDate = today, AwaitingReview = w.Jobs.Values.Count(j => !j.Archived && j.Status == JobStatus.Completed),
            MyJobs = open.Count(j => j.AssignedTo == c.AccountId), Today = Count(JobDateFilter.Today), Tomorrow = Count(JobDateFilter.Tomorrow),
            ThisWeek = Count(JobDateFilter.ThisWeek), LastWeek = Count(JobDateFilter.LastWeek), NextWeek = Count(JobDateFilter.NextWeek),
            Overdue = Count(JobDateFilter.Overdue), NeedsDetails = w.Intakes.Values.Count(x => !x.Archived && x.ConvertedJobId is null)
        });
    }

    private static CommandResponse<JobIntakePageDto> GetIntakes(GetJobIntakesRequest r, RequestContext c)
    {
        if (c.Deny<JobIntakePageDto>(r.OrganizationId, JobPermissionKeys.View, false) is { } denied) return denied;
        if (Area.Long(r.Search, JobLimits.Search) || r.PageNumber is < 1 or > JobLimits.MaxPage)
            return c.Fail<JobIntakePageDto>(ErrorType.Validation, "Check the search text.");
        var w = c.Store.Workspace(r.OrganizationId);
        var search = r.Search?.Trim() ?? string.Empty;
        var rows = w.Intakes.Values.Where(x => x.ConvertedJobId is null && (r.Archived is null || x.Archived == r.Archived)
                && (search.Length == 0 || Area.Has(x.Notes, search) || Area.Has(x.CreatedByName, search)))
            .OrderByDescending(x => x.CreatedUtc);
        var (items, more) = Area.Page(rows, r.PageNumber);
        return c.Ok(new JobIntakePageDto
        {
            Items = items.Select(x => Dto(r.OrganizationId, x)).ToList(), HasMore = more, PageNumber = r.PageNumber,
            PendingIntakeCount = w.Intakes.Values.Count(x => !x.Archived && x.ConvertedJobId is null)
        });
    }

    private static CommandResponse<JobIntakeDto> SaveIntake(SaveJobIntakeAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        var exists = w.Intakes.TryGetValue(r.IntakeId, out var intake);
        if (c.Deny<JobIntakeDto>(r.OrganizationId, exists ? JobPermissionKeys.Edit : JobPermissionKeys.Create, true, Feature) is { } denied) return denied;
        if (!exists && r.ExpectedRevision != 0) return c.Fail<JobIntakeDto>(ErrorType.NotFound, "This quick job no longer exists.");
        if (exists && intake!.Revision != r.ExpectedRevision)
            return c.Fail<JobIntakeDto>(ErrorType.Conflict, "This quick job changed elsewhere. Your notes are still here.");
        if (exists && (intake!.ConvertedJobId is not null || intake.Archived))
            return c.Fail<JobIntakeDto>(ErrorType.Validation, "This quick job has already become a job or is archived.");
        if (r.IntakeId == Guid.Empty || string.IsNullOrWhiteSpace(r.Notes) || r.Notes.Length > JobLimits.Notes)
            return c.Fail<JobIntakeDto>(ErrorType.Validation, "Enter the quick job notes (up to 10,000 characters).");
        if (!exists) w.Intakes.Add(r.IntakeId, intake = new IntakeRecord { Id = r.IntakeId, CreatedByName = c.AccountName, Revision = 0 });
        intake!.Notes = r.Notes;
        intake.Revision++;
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs, intake.Id);
        return c.Ok(Dto(r.OrganizationId, intake));
    }

    private static CommandResponse<JobIntakeDto> SetIntakeArchived(SetJobIntakeArchivedAction r, RequestContext c)
    {
        if (c.Deny<JobIntakeDto>(r.OrganizationId, r.Archived ? JobPermissionKeys.Archive : JobPermissionKeys.Restore, true, Feature) is { } denied) return denied;
        if (!c.Store.Workspace(r.OrganizationId).Intakes.TryGetValue(r.IntakeId, out var intake))
            return c.Fail<JobIntakeDto>(ErrorType.NotFound, "This quick job no longer exists.");
        if (intake.Revision != r.ExpectedRevision) return c.Fail<JobIntakeDto>(ErrorType.Conflict, "This quick job changed elsewhere. Refresh the jobs list.");
        if (intake.Archived == r.Archived || intake.ConvertedJobId is not null)
            return c.Fail<JobIntakeDto>(ErrorType.Validation, "This quick job cannot be changed that way.");
        intake.Archived = r.Archived;
        intake.Revision++;
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs, intake.Id);
        return c.Ok(Dto(r.OrganizationId, intake));
    }

    private static CommandResponse<JobItemSuggestionsDto> SaveSuggestions(SaveJobItemSuggestionsAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        var before = w.Suggestions.Items;
        var items = r.Items ?? [];
        foreach (var (changed, key) in new[]
                 {
                     (true, JobItemPermissionKeys.SuggestionsView),
                     (items.Any(i => before.All(b => b?.ItemId != i?.ItemId)), JobItemPermissionKeys.SuggestionsCreate),
                     (before.Any(b => items.All(i => i?.ItemId != b.ItemId)), JobItemPermissionKeys.SuggestionsRemove),
                     (items.Any(i => before.Any(b => b.ItemId == i?.ItemId && b.Name != i.Name)), JobItemPermissionKeys.SuggestionsEdit)
                 })
            if (changed && c.Deny<JobItemSuggestionsDto>(r.OrganizationId, key, true, Feature) is { } denied) return denied;
        if (w.Suggestions.Revision != r.ExpectedRevision)
            return c.Fail<JobItemSuggestionsDto>(ErrorType.Conflict, "The suggested items changed elsewhere. Use the latest list.");
        if (Check(new JobDetailsDto { Title = "-", Items = items }) is { } error) return c.Fail<JobItemSuggestionsDto>(ErrorType.Validation, error);
        w.Suggestions = new JobItemSuggestionsDto { Revision = w.Suggestions.Revision + 1, Items = items.ToList() };
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.ItemSuggestions);
        return c.Ok(w.Suggestions);
    }

    private static CommandResponse<JobCreationPreferencesDto> SaveCreation(SaveJobCreationPreferencesAction r, RequestContext c)
    {
        if (c.Deny<JobCreationPreferencesDto>(r.OrganizationId, JobPermissionKeys.Create, false) is { } denied) return denied;
        if (r.Preferences is not { DefaultDateOffsetDays: >= 0 and <= JobLimits.MaximumDateOffsetDays })
            return c.Fail<JobCreationPreferencesDto>(ErrorType.Validation, "Use a default date offset from 0 to 365 days.");
        if (r.ExpectedPreferences is not null && r.ExpectedPreferences != c.Preferences(r.OrganizationId).JobCreation)
            return c.Fail<JobCreationPreferencesDto>(ErrorType.Concurrency, "These settings changed on another client.");
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.JobCreationPreferences);
        // The create-job defaults are the caller's own, kept in their personal preferences for the organization.
        return c.Ok(c.SavePreferences(r.OrganizationId, p => p with { JobCreation = r.Preferences }).JobCreation);
    }
}
