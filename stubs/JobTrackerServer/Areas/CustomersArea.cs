using System.Net.Mail;
using System.Text;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.DTOs.Addresses;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Customers;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Limits;

namespace JobTracker.Server;

/// <summary>Customers: contacts, archive/restore, history, job-detail updates, merge, Xero contacts CSV import/export, directory dashboard.</summary>
public static class CustomersArea
{
    private const string Feature = "customers", View = "customers.view";

    /// <summary>Customer fields as the activity log and merge name them.</summary>
    private static readonly (string Field, CustomerMergeField? Merge, Func<CustomerDetailsDto, string?> Get)[] Fields =
    [
        ("Name", CustomerMergeField.Name, d => d.Name), ("First name", CustomerMergeField.PrimaryContact, d => d.PrimaryFirstName),
        ("Last name", null, d => d.PrimaryLastName), ("Phone", CustomerMergeField.Phone, d => d.Phone), ("Mobile", CustomerMergeField.Mobile, d => d.Mobile),
        ("Email", CustomerMergeField.Email, d => d.Email), ("Website", CustomerMergeField.Website, d => d.Website),
        ("Account reference", CustomerMergeField.AccountReference, d => d.AccountReference), ("Postal address", CustomerMergeField.PostalAddress, d => d.Address),
        ("Street address", CustomerMergeField.StreetAddress, d => d.StreetAddress), ("Notes", CustomerMergeField.Notes, d => d.Notes)
    ];

    /// <summary>Customer fields copied onto the contact of matching open jobs.</summary>
    private static readonly (string Field, Func<CustomerDetailsDto, string?> Get, Func<JobContactDto, string?> Job, Func<JobContactDto, CustomerDetailsDto, JobContactDto> Set)[] JobFields =
    [
        ("Name", d => d.Name, j => j.Name, (j, d) => j with { Name = d.Name }),
        ("Phone", d => d.Phone, j => j.Phone, (j, d) => j with { Phone = d.Phone }),
        ("Email", d => d.Email, j => j.Email, (j, d) => j with { Email = d.Email }),
        ("Postal address", d => d.Address, j => j.Address, (j, d) => j with { Address = d.Address, PostalAddressDetails = d.PostalAddressDetails })
    ];

    public static void Map(RequestRouter router)
    {
        router.On((GetCustomersRequest r, RequestContext c) => GetCustomers(r, c));
        router.On((GetCustomerRequest r, RequestContext c) => c.Deny<CustomerDto>(r.OrganizationId, View, false)
            ?? (c.Store.Workspace(r.OrganizationId).Customers.TryGetValue(r.CustomerId, out var customer)
                ? c.Ok(Dto(c, r.OrganizationId, customer)) : NotFound(c)));
        router.On((GetCustomerActivityRequest r, RequestContext c) =>
        {
            if (c.Deny<CustomerActivityPageDto>(r.OrganizationId, View, false) is { } denied) return denied;
            if (!c.Store.Workspace(r.OrganizationId).Customers.TryGetValue(r.CustomerId, out var customer))
                return c.Fail<CustomerActivityPageDto>(ErrorType.NotFound, "This customer no longer exists.");
            var (items, more) = Area.Page(Enumerable.Reverse(customer.Activity), r.PageNumber);
            return c.Ok(new CustomerActivityPageDto { Items = items, HasMore = more, PageNumber = Math.Max(r.PageNumber, 1) });
        });
        router.On((PreviewCustomerUpdateRequest r, RequestContext c) => PreviewUpdate(r, c));
        router.On((SaveCustomerAction r, RequestContext c) => Save(r, c));
        router.On((SetCustomerContactAction r, RequestContext c) => SetContact(r, c));
        router.On((SetCustomerArchivedAction r, RequestContext c) => SetArchived(r, c));
        router.On((PreviewCustomerMergeRequest r, RequestContext c) => PreviewMerge(r, c, out _));
        router.On((MergeCustomersAction r, RequestContext c) => Merge(r, c));
        router.On((ImportXeroContactsAction r, RequestContext c) => Import(r, c));
        router.On((ExportXeroContactsRequest r, RequestContext c) => Export(r, c));
        router.On((GetCustomerListPreferencesRequest r, RequestContext c) => Area.GetLayout<CustomerListPreferencesDto>(c, r.OrganizationId, View));
        router.On((SaveCustomerListPreferencesAction r, RequestContext c) => Area.SaveLayout(c, r.OrganizationId, View,
            r.ExpectedPreferences, r.Preferences, p => p.IsValid(), WorkspaceChangeKind.CustomerPreferences));
        router.On((GetDirectoryDashboardRequest r, RequestContext c) => Directory(r, c));
    }

    public static CustomerDto Dto(RequestContext c, Guid organizationId, CustomerRecord x)
    {
        var w = c.Store.Workspace(organizationId);
        return new CustomerDto
        {
            CustomerId = x.Id, OrganizationId = organizationId, Revision = x.Revision, IsArchived = x.Archived, MergedIntoCustomerId = x.MergedInto,
            MergedIntoName = x.MergedInto is { } id && w.Customers.TryGetValue(id, out var into) ? into.Details.Name : null, MergedUtc = x.MergedUtc,
            Details = x.Details, XeroOrigin = x.Xero, CreatedUtc = x.CreatedUtc, UpdatedUtc = x.UpdatedUtc
        };
    }

    private static CommandResponse<CustomerDto> NotFound(RequestContext c) => c.Fail<CustomerDto>(ErrorType.NotFound, "This customer no longer exists.");

    private static CommandResponse<CustomerDto> Stale(RequestContext c) =>
        c.Fail<CustomerDto>(ErrorType.Conflict, "This customer changed elsewhere. Reload it and try again.");

    private static CommandResponse<CustomerDto> Invalid(RequestContext c, string message) => c.Fail<CustomerDto>(ErrorType.Validation, message);

    private static bool Same(string? a, string? b) => (a?.Trim() ?? string.Empty) == (b?.Trim() ?? string.Empty);

    private static void Log(RequestContext c, CustomerRecord x, string description, CustomerDetailsDto? before = null, Guid? related = null)
    {
        x.Activity.Add(new CustomerActivityDto
        {
            ActivityId = Guid.CreateVersion7(), RelatedCustomerId = related, ActorName = c.AccountName, Description = description, CreatedUtc = DateTime.UtcNow,
            Changes = before is null ? [] : Fields.Where(f => !Same(f.Get(before), f.Get(x.Details)))
                .Select(f => new CustomerFieldChangeDto { Field = f.Field, Before = f.Get(before), After = f.Get(x.Details) }).ToList()
        });
    }

    private static string? Check(CustomerDetailsDto? d)
    {
        if (d is null || string.IsNullOrWhiteSpace(d.Name) || d.Name.Length > CustomerLimits.Name) return "Enter a customer name of up to 200 characters.";
        if (Area.Long(d.PrimaryFirstName, CustomerLimits.Name) || Area.Long(d.PrimaryLastName, CustomerLimits.Name) || Area.Long(d.Phone, CustomerLimits.Phone)
            || Area.Long(d.Mobile, CustomerLimits.Phone) || Area.Long(d.Email, CustomerLimits.Email) || Area.Long(d.Website, CustomerLimits.Website)
            || Area.Long(d.AccountReference, CustomerLimits.AccountReference) || Area.Long(d.Address, CustomerLimits.Address)
            || Area.Long(d.StreetAddress, CustomerLimits.Address) || Area.Long(d.Notes, CustomerLimits.Notes))
            return "Shorten the customer details.";
        return !string.IsNullOrWhiteSpace(d.Email) && !MailAddress.TryCreate(d.Email.Trim(), out _) ? "Enter a valid email address, or leave it blank." : null;
    }

    private static CommandResponse<CustomerPageDto> GetCustomers(GetCustomersRequest r, RequestContext c)
    {
        if (c.Deny<CustomerPageDto>(r.OrganizationId, View, false) is { } denied) return denied;
        if (Area.Long(r.Search, CustomerLimits.Search) || r.PageNumber < 1) return c.Fail<CustomerPageDto>(ErrorType.Validation, "Check the search text.");
        var w = c.Store.Workspace(r.OrganizationId);
        var search = r.Search?.Trim() ?? string.Empty;
        var related = r.RelatedToCustomerId is { } id ? w.Customers.GetValueOrDefault(id) : null;
        var rows = w.Customers.Values.Where(x => (r.Archived is null || x.Archived == r.Archived)
            && (r.RelatedToCustomerId is null || related is not null && (r.Incoming ? x.Contacts.Contains(related.Id) : related.Contacts.Contains(x.Id)))
            && (search.Length == 0 || Fields.Any(f => Area.Has(f.Get(x.Details), search))));
        Func<CustomerRecord, object?> key = r.SortBy switch
        {
            CustomerListColumn.ContactDetails => x => x.Details.Phone ?? x.Details.Mobile ?? x.Details.Email,
            CustomerListColumn.Phone => x => x.Details.Phone,
            CustomerListColumn.Mobile => x => x.Details.Mobile,
            CustomerListColumn.Email => x => x.Details.Email,
            CustomerListColumn.PostalAddress => x => x.Details.Address,
            CustomerListColumn.StreetAddress => x => x.Details.StreetAddress,
            CustomerListColumn.Website => x => x.Details.Website,
            CustomerListColumn.AccountReference => x => x.Details.AccountReference,
            CustomerListColumn.Status => x => x.Archived,
            CustomerListColumn.Created => x => x.CreatedUtc,
            CustomerListColumn.Updated => x => x.UpdatedUtc,
            _ => x => x.Details.Name
        };
        var (items, more) = Area.Page(Area.Sort(rows, key, r.SortDescending).ThenBy(x => x.Details.Name, StringComparer.OrdinalIgnoreCase), r.PageNumber);
        return c.Ok(new CustomerPageDto { Items = items.Select(x => Dto(c, r.OrganizationId, x)).ToList(), PageNumber = r.PageNumber, HasMore = more });
    }

    /// <summary>Open, unarchived jobs linked to the customer whose contact still shows one of the changed old values.</summary>
    private static (List<JobRecord> Linked, List<JobRecord> Matching, List<CustomerFieldMatchDto> Fields) Matches(Workspace w, CustomerRecord x, CustomerDetailsDto after)
    {
        var linked = w.Jobs.Values.Where(j => j.Details.Contact.CustomerId == x.Id).ToList();
        var open = linked.Where(j => !j.Archived && j.Status == JobStatus.Open).ToList();
        var changed = JobFields.Where(f => !Same(f.Get(x.Details), f.Get(after))).ToList();
        var fields = changed.Select(f => new CustomerFieldMatchDto
        {
            Field = f.Field, Before = f.Get(x.Details), After = f.Get(after), Jobs = open.Count(j => Same(f.Job(j.Details.Contact), f.Get(x.Details)))
        }).Where(f => f.Jobs > 0).ToList();
        var matching = open.Where(j => changed.Any(f => Same(f.Job(j.Details.Contact), f.Get(x.Details)))).ToList();
        return (linked, matching, fields);
    }

    private static string UpdateToken(Guid customerId, long revision, CustomerDetailsDto details) => Area.Hash("update", customerId, revision, details);

    private static CommandResponse<CustomerUpdatePreviewDto> PreviewUpdate(PreviewCustomerUpdateRequest r, RequestContext c)
    {
        if (c.Deny<CustomerUpdatePreviewDto>(r.OrganizationId, "customers.edit", false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (!w.Customers.TryGetValue(r.CustomerId, out var x)) return c.Fail<CustomerUpdatePreviewDto>(ErrorType.NotFound, "This customer no longer exists.");
        if (x.Revision != r.ExpectedRevision) return c.Fail<CustomerUpdatePreviewDto>(ErrorType.Conflict, "This customer changed elsewhere. Reload it and try again.");
        if (Check(r.Details) is { } error) return c.Fail<CustomerUpdatePreviewDto>(ErrorType.Validation, error);
        var (linked, matching, fields) = Matches(w, x, r.Details);
        return c.Ok(new CustomerUpdatePreviewDto
        {
            LinkedJobs = linked.Count, MatchingOpenJobs = matching.Count, MatchingFields = fields.Count,
            CompletedJobs = linked.Count(j => !j.Archived && j.Status != JobStatus.Open), ArchivedJobs = linked.Count(j => j.Archived),
            Token = UpdateToken(x.Id, x.Revision, r.Details), Fields = fields
        });
    }

    private static CommandResponse<CustomerDto> Save(SaveCustomerAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<CustomerDto>(w, r.OperationId) is { } repeat) return repeat;
        var exists = w.Customers.TryGetValue(r.CustomerId, out var x);
        if (c.Deny<CustomerDto>(r.OrganizationId, exists ? "customers.edit" : "customers.create", true, Feature) is { } denied) return denied;
        if (!exists && r.ExpectedRevision != 0) return NotFound(c);
        if (exists && x!.Revision != r.ExpectedRevision) return Stale(c);
        if (exists && !x!.Usable) return Invalid(c, "Restore this customer before editing it.");
        if (r.CustomerId == Guid.Empty) return Invalid(c, "The customer id is missing.");
        if (Check(r.Details) is { } error) return Invalid(c, error);
        var d = r.Details with { Name = r.Details.Name.Trim(), Email = r.Details.Email?.Trim() };
        JobRecord? sourceJob = null;
        QuoteRecord? sourceQuote = null;
        if (r.SourceJobId is { } jobId && (!w.Jobs.TryGetValue(jobId, out sourceJob) || sourceJob.Revision != r.ExpectedJobRevision))
            return c.Fail<CustomerDto>(ErrorType.Conflict, "The job changed elsewhere. Reload it before linking this customer.");
        if (r.SourceQuoteId is { } quoteId && (!w.Quotes.TryGetValue(quoteId, out sourceQuote) || sourceQuote.Revision != r.ExpectedQuoteRevision))
            return c.Fail<CustomerDto>(ErrorType.Conflict, "The quote changed elsewhere. Reload it before linking this customer.");
        List<JobRecord> update = [];
        if (exists && r.UpdateMatchingJobs)
        {
            if (c.Deny<CustomerDto>(r.OrganizationId, "jobs.edit", true, "jobs") is { } noJobs) return noJobs;
            if (r.PreviewToken != UpdateToken(x!.Id, x.Revision, r.Details))
                return c.Fail<CustomerDto>(ErrorType.Conflict, "The matching jobs changed. Review the job update again.");
            update = Matches(w, x, d).Matching;
            if (update.Count > CustomerLimits.MaximumUpdateJobs) return Invalid(c, "Too many jobs match. Save the customer only.");
        }
        if (!exists) w.Customers.Add(r.CustomerId, x = new CustomerRecord { Id = r.CustomerId, Revision = 0 });
        var before = x!.Details;
        foreach (var job in update)
        {
            var contact = job.Details.Contact;
            foreach (var f in JobFields.Where(f => !Same(f.Get(before), f.Get(d)) && Same(f.Job(contact), f.Get(before)))) contact = f.Set(contact, d);
            job.Details = job.Details with { Contact = contact };
            job.Touch();
            job.Activity.Add(new JobActivityDto { ActivityId = Guid.CreateVersion7(), Description = "Customer details updated", CreatedUtc = DateTime.UtcNow, ActorName = c.AccountName });
        }
        x.Details = d;
        x.Touch();
        Log(c, x, exists ? "Customer updated" : "Customer created", exists ? before : null);
        if (sourceJob is not null)
        {
            sourceJob.Details = sourceJob.Details with { Contact = sourceJob.Details.Contact with { CustomerId = x.Id } };
            sourceJob.Touch();
            c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs, sourceJob.Id);
        }
        if (sourceQuote is not null && sourceQuote.CustomerId is null)
        {
            sourceQuote.CustomerId = x.Id;
            sourceQuote.Touch();
            c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Quotes, sourceQuote.Id);
        }
        if (update.Count > 0) c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Jobs);
        if (!exists) c.Activity(r.OrganizationId, $"Created customer {d.Name}.", "customers.create", d.Name);
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Customers, x.Id);
        return Area.Remember(w, r.OperationId, c.Ok(Dto(c, r.OrganizationId, x)));
    }

    private static CommandResponse<CustomerDto> SetContact(SetCustomerContactAction r, RequestContext c)
    {
        if (c.Deny<CustomerDto>(r.OrganizationId, "customers.edit", true, Feature) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (!w.Customers.TryGetValue(r.CustomerId, out var x)) return NotFound(c);
        if (x.Revision != r.ExpectedRevision) return Stale(c);
        if (!x.Usable) return Invalid(c, "Restore this customer before changing its contacts.");
        if (r.Linked && (r.ContactCustomerId == x.Id || !w.Customers.TryGetValue(r.ContactCustomerId, out var contact) || !contact.Usable))
            return Invalid(c, "Choose a different active customer.");
        if (r.Linked == x.Contacts.Contains(r.ContactCustomerId)) return c.Ok(Dto(c, r.OrganizationId, x));
        if (r.Linked) x.Contacts.Add(r.ContactCustomerId);
        else x.Contacts.Remove(r.ContactCustomerId);
        x.Touch();
        var name = w.Customers.TryGetValue(r.ContactCustomerId, out var other) ? other.Details.Name : "a customer";
        Log(c, x, r.Linked ? $"Linked contact {name}" : $"Removed contact {name}", related: r.ContactCustomerId);
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Customers, x.Id);
        return c.Ok(Dto(c, r.OrganizationId, x));
    }

    private static CommandResponse<CustomerDto> SetArchived(SetCustomerArchivedAction r, RequestContext c)
    {
        if (c.Deny<CustomerDto>(r.OrganizationId, r.Archived ? "customers.archive" : "customers.restore", true, Feature) is { } denied) return denied;
        if (!c.Store.Workspace(r.OrganizationId).Customers.TryGetValue(r.CustomerId, out var x)) return NotFound(c);
        if (x.Revision != r.ExpectedRevision) return Stale(c);
        if (x.MergedInto is not null) return Invalid(c, "This customer was merged into another customer.");
        if (x.Archived == r.Archived) return Invalid(c, r.Archived ? "This customer is already archived." : "This customer is not archived.");
        x.Archived = r.Archived;
        x.Touch();
        Log(c, x, r.Archived ? "Customer archived" : "Customer restored");
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Customers, x.Id);
        return c.Ok(Dto(c, r.OrganizationId, x));
    }

    private static CustomerDetailsDto MergedDetails(CustomerDetailsDto kept, CustomerDetailsDto duplicate, IReadOnlyCollection<CustomerMergeField> fields)
    {
        bool Use(CustomerMergeField f) => fields.Contains(f);
        return kept with
        {
            Name = Use(CustomerMergeField.Name) ? duplicate.Name : kept.Name,
            Phone = Use(CustomerMergeField.Phone) ? duplicate.Phone : kept.Phone,
            Mobile = Use(CustomerMergeField.Mobile) ? duplicate.Mobile : kept.Mobile,
            Email = Use(CustomerMergeField.Email) ? duplicate.Email : kept.Email,
            Website = Use(CustomerMergeField.Website) ? duplicate.Website : kept.Website,
            AccountReference = Use(CustomerMergeField.AccountReference) ? duplicate.AccountReference : kept.AccountReference,
            Address = Use(CustomerMergeField.PostalAddress) ? duplicate.Address : kept.Address,
            PostalAddressDetails = Use(CustomerMergeField.PostalAddress) ? duplicate.PostalAddressDetails : kept.PostalAddressDetails,
            StreetAddress = Use(CustomerMergeField.StreetAddress) ? duplicate.StreetAddress : kept.StreetAddress,
            StreetAddressDetails = Use(CustomerMergeField.StreetAddress) ? duplicate.StreetAddressDetails : kept.StreetAddressDetails,
            Notes = Use(CustomerMergeField.Notes) ? duplicate.Notes : kept.Notes,
            PrimaryFirstName = Use(CustomerMergeField.PrimaryContact) ? duplicate.PrimaryFirstName : kept.PrimaryFirstName,
            PrimaryLastName = Use(CustomerMergeField.PrimaryContact) ? duplicate.PrimaryLastName : kept.PrimaryLastName
        };
    }

    private static CommandResponse<CustomerMergePreviewDto> PreviewMerge(PreviewCustomerMergeRequest r, RequestContext c, out (CustomerRecord Kept, CustomerRecord Duplicate) pair)
    {
        pair = default;
        if (c.Deny<CustomerMergePreviewDto>(r.OrganizationId, "customers.merge", false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (!w.Customers.TryGetValue(r.KeptCustomerId, out var kept) || !w.Customers.TryGetValue(r.DuplicateCustomerId, out var duplicate))
            return c.Fail<CustomerMergePreviewDto>(ErrorType.NotFound, "A customer no longer exists. Close this window and review the customer kept.");
        if (kept.Revision != r.ExpectedKeptRevision || duplicate.Revision != r.ExpectedDuplicateRevision)
            return c.Fail<CustomerMergePreviewDto>(ErrorType.Conflict, "A customer changed elsewhere. Review both customers again.");
        if (kept.Id == duplicate.Id || !kept.Usable || !duplicate.Usable)
            return c.Fail<CustomerMergePreviewDto>(ErrorType.Validation, "A customer was archived or merged. Close this window and review the customer kept.");
        var fields = r.UseDuplicateFields ?? [];
        var jobs = w.Jobs.Values.Where(j => j.Details.Contact.CustomerId == duplicate.Id || j.Details.Contact.ContactCustomerId == duplicate.Id).ToList();
        var outgoing = duplicate.Contacts.ToList();
        var incoming = w.Customers.Values.Where(x => x.Contacts.Contains(duplicate.Id)).Select(x => x.Id).ToList();
        var self = outgoing.Count(id => id == kept.Id) + incoming.Count(id => id == kept.Id);
        var redundant = outgoing.Count(id => id != kept.Id && kept.Contacts.Contains(id))
            + incoming.Count(id => id != kept.Id && w.Customers[id].Contacts.Contains(kept.Id));
        if (jobs.Count > CustomerLimits.MaximumMergeJobs || outgoing.Count + incoming.Count > CustomerLimits.MaximumMergeRelationships)
            return c.Fail<CustomerMergePreviewDto>(ErrorType.Validation, "These customers have too many linked records to merge.");
        pair = (kept, duplicate);
        return c.Ok(new CustomerMergePreviewDto
        {
            KeptCustomer = Dto(c, r.OrganizationId, kept), Duplicate = Dto(c, r.OrganizationId, duplicate), Result = MergedDetails(kept.Details, duplicate.Details, fields),
            Quotes = w.Quotes.Values.Count(q => q.CustomerId == duplicate.Id || q.ContactCustomerId == duplicate.Id),
            OpenJobs = jobs.Count(j => !j.Archived && j.Status == JobStatus.Open), CompletedJobs = jobs.Count(j => !j.Archived && j.Status != JobStatus.Open),
            ArchivedJobs = jobs.Count(j => j.Archived), ContactLinksMoved = outgoing.Count + incoming.Count - self - redundant,
            DuplicateLinksRemoved = redundant, SelfLinksRemoved = self,
            Token = Area.Hash("merge", kept.Id, kept.Revision, duplicate.Id, duplicate.Revision, fields.Distinct().Order(), jobs.Select(j => $"{j.Id}:{j.Revision}"))
        });
    }

    private static CommandResponse<CustomerDto> Merge(MergeCustomersAction r, RequestContext c)
    {
        var s = r.Selection ?? new PreviewCustomerMergeRequest();
        var w = c.Store.Workspace(s.OrganizationId);
        if (c.IsMember(s.OrganizationId) && Area.Repeat<CustomerDto>(w, r.OperationId) is { } repeat) return repeat;
        if (c.Deny<CustomerDto>(s.OrganizationId, "customers.merge", true, Feature) is { } denied) return denied;
        var preview = PreviewMerge(s, c, out var pair);
        if (preview.Data is not { } plan) return c.Fail<CustomerDto>(preview.Error?.Type ?? ErrorType.Validation, preview.ErrorMessage ?? "The merge could not be checked.");
        if (plan.Token != r.PreviewToken) return c.Fail<CustomerDto>(ErrorType.Conflict, "Linked records changed. Review the merge again.");
        var (kept, duplicate) = pair;
        foreach (var job in w.Jobs.Values.Where(j => j.Details.Contact.CustomerId == duplicate.Id || j.Details.Contact.ContactCustomerId == duplicate.Id))
        {
            var contact = job.Details.Contact;
            job.Details = job.Details with
            {
                Contact = contact with
                {
                    CustomerId = contact.CustomerId == duplicate.Id ? kept.Id : contact.CustomerId,
                    ContactCustomerId = contact.ContactCustomerId == duplicate.Id ? kept.Id : contact.ContactCustomerId
                }
            };
            job.Touch();
        }
        foreach (var q in w.Quotes.Values.Where(q => q.CustomerId == duplicate.Id || q.ContactCustomerId == duplicate.Id))
        {
            if (q.CustomerId == duplicate.Id) q.CustomerId = kept.Id;
            if (q.ContactCustomerId == duplicate.Id) q.ContactCustomerId = kept.Id;
            q.Touch();
        }
        foreach (var i in w.Invoices.Values.Where(i => i.CustomerId == duplicate.Id || i.ContactCustomerId == duplicate.Id))
        {
            if (i.CustomerId == duplicate.Id) i.CustomerId = kept.Id;
            if (i.ContactCustomerId == duplicate.Id) i.ContactCustomerId = kept.Id;
            i.Touch();
        }
        kept.Contacts.UnionWith(duplicate.Contacts.Where(id => id != kept.Id));
        foreach (var other in w.Customers.Values.Where(x => x.Contacts.Remove(duplicate.Id) && x.Id != kept.Id)) other.Contacts.Add(kept.Id);
        kept.Contacts.Remove(duplicate.Id);
        duplicate.Contacts.Clear();
        var before = kept.Details;
        kept.Details = plan.Result;
        kept.Touch();
        duplicate.MergedInto = kept.Id;
        duplicate.MergedUtc = DateTime.UtcNow;
        duplicate.Archived = true;
        duplicate.Touch();
        Log(c, kept, $"Merged {duplicate.Details.Name} into this customer", before, duplicate.Id);
        Log(c, duplicate, $"Merged into {kept.Details.Name}", related: kept.Id);
        c.Activity(s.OrganizationId, $"Merged customer {duplicate.Details.Name} into {kept.Details.Name}.", "customers.merge", kept.Details.Name);
        foreach (var kind in new[] { WorkspaceChangeKind.Customers, WorkspaceChangeKind.Jobs, WorkspaceChangeKind.Quotes, WorkspaceChangeKind.Invoices })
            c.WorkspaceChanged(s.OrganizationId, kind);
        return Area.Remember(w, r.OperationId, c.Ok(Dto(c, s.OrganizationId, kept)));
    }

    private static CommandResponse<DirectoryDashboardDto> Directory(GetDirectoryDashboardRequest r, RequestContext c)
    {
        if (!c.IsMember(r.OrganizationId)) return c.Fail<DirectoryDashboardDto>(ErrorType.AccessDenied, "You are not a member of this organization.");
        var w = c.Store.Workspace(r.OrganizationId);
        var customers = w.Customers.Values.Where(x => x.MergedInto is null).ToList();
        return c.Ok(new DirectoryDashboardDto
        {
            OrganizationId = r.OrganizationId,
            ActiveCustomers = c.Has(r.OrganizationId, View) ? customers.Count(x => !x.Archived) : null,
            ArchivedCustomers = c.Has(r.OrganizationId, View) ? customers.Count(x => x.Archived) : null,
            Quotes = c.Has(r.OrganizationId, "quotes.view")
                ? Enum.GetValues<QuoteStatus>().ToDictionary(s => s, s => (long)w.Quotes.Values.Count(q => q.Status == s)) : null,
            Invoices = c.Has(r.OrganizationId, "invoices.view")
                ? Enum.GetValues<InvoiceStatus>().ToDictionary(s => s, s => (long)w.Invoices.Values.Count(i => !i.Deleted && i.Status == s)) : null
        });
    }

    // Xero contacts CSV, as Xero exports and imports it.
    private static readonly string[] Address = ["AttentionTo", "AddressLine1", "AddressLine2", "AddressLine3", "AddressLine4", "City", "Region", "PostalCode", "Country"];
    private static readonly string[] Columns =
    [
        "*ContactName", "AccountNumber", "EmailAddress", "FirstName", "LastName", .. Address.Select(a => "PO" + a), .. Address.Select(a => "SA" + a),
        "PhoneNumber", "FaxNumber", "MobileNumber", "DDINumber", "SkypeName", "Website"
    ];
    private static readonly string[] PersonColumns = [.. Enumerable.Range(1, 5).SelectMany(n => new[] { "FirstName", "LastName", "Email", "IncludeInEmail" }.Select(f => $"Person{n}{f}"))];

    private static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row); row = [];
            }
            else field.Append(ch);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows.Where(r => r.Any(v => v.Length > 0)).ToList();
    }

    private static string Key(string header) => header.Trim().TrimStart('*').Replace(" ", string.Empty).ToUpperInvariant().Replace("ZIPCODE", "POSTALCODE");

    private static CommandResponse<XeroContactImportResultDto> Import(ImportXeroContactsAction r, RequestContext c)
    {
        if (c.Deny<XeroContactImportResultDto>(r.OrganizationId, "customers.import", !r.PreviewOnly, Feature) is { } denied) return denied;
        if (c.Deny<XeroContactImportResultDto>(r.OrganizationId, "customers.create", !r.PreviewOnly, Feature) is { } noCreate) return noCreate;
        if (string.IsNullOrEmpty(r.Csv) || Encoding.UTF8.GetByteCount(r.Csv) > CustomerLimits.XeroImportBytes)
            return c.Fail<XeroContactImportResultDto>(ErrorType.Validation, "Choose a contacts CSV of up to 4 MB.");
        var rows = ReadCsv(r.Csv.TrimStart('\uFEFF'));
        if (rows.Count < 1 || rows[0].All(h => Key(h) != "CONTACTNAME"))
            return c.Fail<XeroContactImportResultDto>(ErrorType.Validation, "This file is not a Xero contacts CSV. It needs a ContactName column.");
        if (rows.Count - 1 > CustomerLimits.XeroImportRows)
            return c.Fail<XeroContactImportResultDto>(ErrorType.Validation, $"Import up to {CustomerLimits.XeroImportRows:N0} contacts at a time.");
        var header = rows[0].Select(Key).ToList();
        var known = Columns.Concat(PersonColumns).Select(Key).ToHashSet();
        var w = c.Store.Workspace(r.OrganizationId);
        var existing = w.Customers.Values.Where(x => x.MergedInto is null).ToList();
        var review = new List<string>();
        var seen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var fresh = new List<(long Row, CustomerDetailsDto Details, XeroContactOriginDto Origin)>();
        var existingCount = 0;
        for (var n = 1; n < rows.Count; n++)
        {
            var values = rows[n];
            string? Get(string column) => header.IndexOf(Key(column)) is var i and >= 0 && i < values.Count && values[i].Trim() is { Length: > 0 } v ? v : null;
            long rowNumber = n + 1;
            var name = Get("ContactName");
            if (name is null) { review.Add($"Row {rowNumber}: no contact name, so it was skipped."); continue; }
            if (seen.TryGetValue(name, out var first)) { review.Add($"Row {rowNumber}: {name} repeats row {first}, so it was skipped."); continue; }
            seen[name] = rowNumber;
            var account = Get("AccountNumber");
            if (existing.Any(x => string.Equals(x.Details.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                    || account is not null && string.Equals(x.Details.AccountReference?.Trim(), account, StringComparison.OrdinalIgnoreCase)))
            { existingCount++; continue; }
            AddressDetailsDto? Place(string prefix) => Address.All(a => Get(prefix + a) is null) ? null : new AddressDetailsDto
            {
                AttentionTo = Get(prefix + "AttentionTo")!, AddressLine1 = Get(prefix + "AddressLine1")!, AddressLine2 = Get(prefix + "AddressLine2")!,
                AddressLine3 = Get(prefix + "AddressLine3")!, AddressLine4 = Get(prefix + "AddressLine4")!, City = Get(prefix + "City")!,
                Region = Get(prefix + "Region")!, PostalCode = Get(prefix + "PostalCode")!, Country = Get(prefix + "Country")!
            };
            string? Text(AddressDetailsDto? a) => a is null ? null : string.Join(", ", new[]
                { a.AddressLine1, a.AddressLine2, a.AddressLine3, a.AddressLine4, a.City, a.Region, a.PostalCode, a.Country }.Where(v => v is not null));
            var postal = Place("PO");
            var street = Place("SA");
            var details = new CustomerDetailsDto
            {
                Name = name, PrimaryFirstName = Get("FirstName"), PrimaryLastName = Get("LastName"), Phone = Get("PhoneNumber"), Mobile = Get("MobileNumber"),
                Email = Get("EmailAddress"), Website = Get("Website"), AccountReference = account, Address = Text(postal), PostalAddressDetails = postal,
                StreetAddress = Text(street), StreetAddressDetails = street
            };
            if (Check(details) is { } problem) { review.Add($"Row {rowNumber}: {name}: {problem}"); continue; }
            fresh.Add((rowNumber, details, new XeroContactOriginDto
            {
                Name = name, AccountNumber = account, DirectDial = Get("DDINumber"), Fax = Get("FaxNumber"), SkypeName = Get("SkypeName"),
                People = Enumerable.Range(1, 5).Select(p => new XeroContactPersonDto
                {
                    Slot = p, FirstName = Get($"Person{p}FirstName"), LastName = Get($"Person{p}LastName"), Email = Get($"Person{p}Email"),
                    IncludeInEmail = Get($"Person{p}IncludeInEmail")
                }).Where(p => p.FirstName is not null || p.LastName is not null || p.Email is not null).ToList()
            }));
        }
        var ignored = rows[0].Where((h, i) => !known.Contains(header[i]) && rows.Skip(1).Any(v => i < v.Count && v[i].Trim().Length > 0))
            .Select(h => h.Trim()).ToList();
        if (!r.PreviewOnly)
        {
            fresh = fresh.Where(f => r.ReviewedNewRows is null || r.ReviewedNewRows.Contains(f.Row)).ToList();
            foreach (var (_, details, origin) in fresh)
            {
                var x = new CustomerRecord { Id = Guid.CreateVersion7(), Details = details, Xero = origin };
                w.Customers.Add(x.Id, x);
                Log(c, x, "Imported from Xero");
            }
            if (fresh.Count > 0)
            {
                c.Activity(r.OrganizationId, $"Imported {fresh.Count} customers from Xero.", "customers.import");
                c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Customers);
            }
        }
        return c.Ok(new XeroContactImportResultDto
        {
            NewContacts = fresh.Count, NewRowNumbers = fresh.Select(f => f.Row).ToList(), ExistingContacts = existingCount, Review = review, IgnoredColumns = ignored
        });
    }

    private static CommandResponse<XeroContactExportDto> Export(ExportXeroContactsRequest r, RequestContext c)
    {
        if (c.Deny<XeroContactExportDto>(r.OrganizationId, "customers.export", false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        var customers = w.Customers.Values.Where(x => x.Usable).OrderBy(x => x.Details.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Extra people: linked contact customers first, then the people Xero sent, five at most.
        List<(string? First, string? Last, string? Email)> People(CustomerRecord x) =>
            x.Contacts.Select(id => w.Customers.GetValueOrDefault(id)).Where(p => p is { Usable: true })
                .Select(p => ((string?)(p!.Details.PrimaryFirstName ?? p.Details.Name), p.Details.PrimaryLastName, p.Details.Email))
                .Concat((x.Xero?.People ?? []).Select(p => (p.FirstName, p.LastName, p.Email))).Take(5).ToList();
        var withPeople = customers.Where(x => People(x).Count > 0).ToList();
        static string Cell(string? v) => v is null ? string.Empty
            : v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        string Row(CustomerRecord x, bool people)
        {
            var d = x.Details;
            string?[] Place(AddressDetailsDto? a, string? text) => a is null ? [null, text, null, null, null, null, null, null, null]
                : [a.AttentionTo, a.AddressLine1, a.AddressLine2, a.AddressLine3, a.AddressLine4, a.City, a.Region, a.PostalCode, a.Country];
            var cells = new List<string?> { d.Name, d.AccountReference, d.Email, d.PrimaryFirstName, d.PrimaryLastName };
            cells.AddRange(Place(d.PostalAddressDetails, d.Address));
            cells.AddRange(Place(d.StreetAddressDetails, d.StreetAddress));
            cells.AddRange([d.Phone, x.Xero?.Fax, d.Mobile, x.Xero?.DirectDial, x.Xero?.SkypeName, d.Website]);
            if (people)
                foreach (var p in People(x).Concat(Enumerable.Repeat<(string? First, string? Last, string? Email)>((null, null, null), 5)).Take(5))
                    cells.AddRange([p.First, p.Last, p.Email, p.Email is null ? null : "Yes"]);
            return string.Join(",", cells.Select(Cell));
        }
        var files = new List<string>();
        void Write(IEnumerable<CustomerRecord> rows, bool people)
        {
            var head = string.Join(",", people ? Columns.Concat(PersonColumns) : Columns);
            var file = new StringBuilder(head).Append("\r\n");
            var count = 0;
            foreach (var line in rows.Select(x => Row(x, people)))
            {
                if (count == CustomerLimits.XeroExportRows || file.Length + line.Length + 2 > CustomerLimits.XeroExportBytes)
                {
                    files.Add(file.ToString());
                    file = new StringBuilder(head).Append("\r\n");
                    count = 0;
                }
                file.Append(line).Append("\r\n");
                count++;
            }
            if (count > 0 || files.Count == 0) files.Add(file.ToString());
        }
        if (r.IncludeAdditionalPeople && withPeople.Count > 0)
        {
            if (withPeople.Count < customers.Count) Write(customers.Except(withPeople), false);
            Write(withPeople, true);
        }
        else Write(customers, false);
        return c.Ok(new XeroContactExportDto { CustomerCount = customers.Count, CustomersWithAdditionalPeople = withPeople.Count, Files = files });
    }
}
