using System.Security.Cryptography;
using System.Text.Json;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Numbering;
using JobTracker.Shared.Printing;

namespace JobTracker.Server;

public sealed partial class ServerStore
{
    private readonly Dictionary<Guid, Workspace> _workspaces = [];

    /// <summary>The jobs, customers, quotes, invoices and inventory of one organization.</summary>
    public Workspace Workspace(Guid organizationId) =>
        _workspaces.TryGetValue(organizationId, out var w) ? w : _workspaces[organizationId] = new Workspace(organizationId);
}

public sealed class Workspace(Guid organizationId)
{
    private readonly Dictionary<string, long> _sequences = [];
    public Guid Id => organizationId;
    public Dictionary<Guid, JobRecord> Jobs { get; } = [];
    public Dictionary<Guid, IntakeRecord> Intakes { get; } = [];
    public Dictionary<Guid, CustomerRecord> Customers { get; } = [];
    public Dictionary<Guid, QuoteRecord> Quotes { get; } = [];
    public Dictionary<Guid, InvoiceRecord> Invoices { get; } = [];
    public Dictionary<Guid, ItemRecord> Items { get; } = [];
    public InventorySettingsDto Settings { get; set; } = new();
    public JobItemSuggestionsDto Suggestions { get; set; } = new() { Revision = 1 };
    /// <summary>Per-account list layouts, keyed by account and DTO type.</summary>
    public Dictionary<(Guid Account, Type Kind), object> Preferences { get; } = [];
    /// <summary>First reply of each OperationId, returned again for a repeated submission.</summary>
    public Dictionary<Guid, CommandResponse> Operations { get; } = [];
    public Dictionary<DocumentTemplateKind, TemplateFile> Templates { get; } = [];

    /// <summary>Next bare document number (yyMMdd + day sequence) for a kind, on the local day of the time zone.</summary>
    public string NextNumber(string kind, string? timeZoneId)
    {
        var day = Area.LocalNow(timeZoneId).Date;
        var key = kind + day.ToString("yyMMdd");
        return DocumentNumbers.Format(day, _sequences[key] = _sequences.GetValueOrDefault(key) + 1);
    }

    /// <summary>Quantity of a quote version's line already supplied by job completions.</summary>
    public decimal Supplied(Guid quoteId, int version, Guid lineId) => Jobs.Values.SelectMany(j => j.Completions)
        .SelectMany(c => c.StockUsed).Where(s => s.QuoteId == quoteId && s.AcceptedVersion == version && s.LineId == lineId).Sum(s => s.Quantity);

    /// <summary>Stock needs of a quote version's stocked lines, with the live item's stock.</summary>
    public IEnumerable<QuoteStockRequirementDto> Requirements(QuoteRecord q, int version, QuoteDetailsDto details) =>
        from l in details.Lines
        where l.CatalogueItemId is { } id && Items.ContainsKey(id)
        let item = Items[l.CatalogueItemId!.Value]
        where item.Details.Kind == CatalogueItemKind.StockedProduct
        select new QuoteStockRequirementDto
        {
            QuoteId = q.Id, QuoteNumber = q.Number, AcceptedVersion = version, LineId = l.LineId, ItemId = item.Id,
            Description = l.Description, Unit = l.Unit, RequiredQuantity = l.Quantity,
            SuppliedQuantity = Supplied(q.Id, version, l.LineId), QuantityOnHand = item.Quantity,
            IsActive = !item.Archived, IsArchived = item.Archived
        };
}

public sealed record TemplateFile(string Version, string FileName, byte[] Bytes);

public sealed class JobRecord
{
    public Guid Id { get; init; }
    public Guid OrganizationId { get; init; }
    public string Number { get; init; } = string.Empty;
    public Guid? AssignedTo { get; set; }
    public JobDetailsDto Details { get; set; } = new();
    public List<Guid> Accounted { get; set; } = [];
    public long Revision { get; set; } = 1;
    public JobStatus Status { get; set; }
    public bool Archived { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public Guid CreatedBy { get; init; }
    public DateTime? CompletedUtc { get; set; }
    public Guid? CompletedBy { get; set; }
    public string? SourceNotes { get; init; }
    public List<JobCompletionDto> Completions { get; } = [];
    public List<JobActivityDto> Activity { get; } = [];
    /// <summary>Items brought in with a finished job that are not yet accounted for.</summary>
    public bool Outstanding => Status != JobStatus.Open && Details.Items.Any(i => !Accounted.Contains(i.ItemId));
    public DateOnly? Date => Details.AppointmentDate ?? Details.DueDate;
    public void Touch() { Revision++; UpdatedUtc = DateTime.UtcNow; }
}

public sealed class IntakeRecord
{
    public Guid Id { get; init; }
    public string Notes { get; set; } = string.Empty;
    public string CreatedByName { get; init; } = string.Empty;
    public long Revision { get; set; } = 1;
    public bool Archived { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public Guid? ConvertedJobId { get; set; }
}

public sealed class CustomerRecord
{
    public Guid Id { get; init; }
    public long Revision { get; set; } = 1;
    public bool Archived { get; set; }
    public Guid? MergedInto { get; set; }
    public DateTime? MergedUtc { get; set; }
    public CustomerDetailsDto Details { get; set; } = new();
    public XeroContactOriginDto? Xero { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Customers linked as contacts (people) of this customer.</summary>
    public HashSet<Guid> Contacts { get; } = [];
    public List<CustomerActivityDto> Activity { get; } = [];
    public bool Usable => !Archived && MergedInto is null;
    public void Touch() { Revision++; UpdatedUtc = DateTime.UtcNow; }
}

public sealed class QuoteVersionRecord
{
    public int Version { get; init; }
    public QuoteDetailsDto Details { get; init; } = new();
    public QuoteTotalsDto Totals { get; init; } = new();
    public DateTime IssuedUtc { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public DateTime? AcceptedUtc { get; set; }
    public string? AcceptedByName { get; set; }
    public DateTime? DeclinedUtc { get; set; }
    public string? DeclineReason { get; set; }
}

public sealed class QuoteRecord
{
    public Guid Id { get; init; }
    public string Number { get; init; } = string.Empty;
    public long Revision { get; set; } = 1;
    public int Version { get; set; } = 1;
    public QuoteStatus Status { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? ContactCustomerId { get; set; }
    public QuoteDetailsDto Details { get; set; } = new();
    public QuoteTotalsDto Totals { get; set; } = new();
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public List<QuoteVersionRecord> Issued { get; } = [];
    public HashSet<Guid> Jobs { get; } = [];
    public QuoteVersionRecord? Current => Issued.FirstOrDefault(v => v.Version == Version);
    public QuoteVersionRecord? Accepted => Issued.LastOrDefault(v => v.AcceptedUtc is not null);
    public void Touch() { Revision++; UpdatedUtc = DateTime.UtcNow; }
}

public sealed class InvoiceRecord
{
    public Guid Id { get; init; }
    public string Number { get; init; } = string.Empty;
    public long Revision { get; set; } = 1;
    public InvoiceStatus Status { get; set; }
    public bool Deleted { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? ContactCustomerId { get; set; }
    public SalesDocumentDetailsDto Details { get; set; } = new();
    public QuoteTotalsDto Totals { get; set; } = new();
    public DateOnly? DueDate { get; set; }
    public DateOnly? IssueDate { get; set; }
    public DateOnly? VoidDate { get; set; }
    public string? VoidReason { get; set; }
    public string TimeZoneId { get; init; } = "UTC";
    public Guid? SourceQuoteId { get; set; }
    public int? SourceQuoteVersion { get; set; }
    public Guid? CompletionId { get; init; }
    public string Fingerprint { get; init; } = string.Empty;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Kind, RecordId and the source versions only; reference and title are read live.</summary>
    public List<InvoiceLinkDto> Links { get; } = [];
    public List<InvoicePaymentDto> Payments { get; } = [];
    public decimal Paid => Payments.Where(p => p.ReversedUtc is null).Sum(p => p.Amount);
    public bool Active => !Deleted && Status != InvoiceStatus.Void;
    public void Touch() { Revision++; UpdatedUtc = DateTime.UtcNow; }
}

public sealed class ItemRecord
{
    public Guid Id { get; init; }
    public long Revision { get; set; } = 1;
    public decimal Quantity { get; set; }
    public bool HasHistory { get; set; }
    public bool Archived { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public CatalogueDetailsDto Details { get; set; } = new();
    public List<InventoryActivityDto> Activity { get; } = [];
    public HashSet<Guid> Movements { get; } = [];
    public void Touch() { Revision++; UpdatedUtc = DateTime.UtcNow; }
}

/// <summary>Helpers shared by the workspace areas.</summary>
internal static class Area
{
    public const int PageSize = 25;

    public static bool Same<T>(T a, T b) => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    public static string Hash(params object?[] parts) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parts)));

    public static TimeZoneInfo Zone(string? id) =>
        !string.IsNullOrWhiteSpace(id) && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : TimeZoneInfo.Utc;

    public static DateTime LocalNow(string? id) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone(id));

    public static DateOnly Today(string? id) => DateOnly.FromDateTime(LocalNow(id));

    public static (List<T> Items, bool More) Page<T>(IEnumerable<T> rows, int page)
    {
        var list = rows.Skip((Math.Max(page, 1) - 1) * PageSize).Take(PageSize + 1).ToList();
        var more = list.Count > PageSize;
        if (more) list.RemoveAt(PageSize);
        return (list, more);
    }

    public static IOrderedEnumerable<T> Sort<T>(IEnumerable<T> rows, Func<T, object?> key, bool descending)
    {
        var comparer = Comparer<object?>.Create((a, b) => a is string x && b is string y
            ? StringComparer.OrdinalIgnoreCase.Compare(x, y) : Comparer<object?>.Default.Compare(a, b));
        return descending ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer);
    }

    public static bool Has(string? text, string search) => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;

    public static bool Long(string? text, int limit) => text?.Length > limit;

    public static string? Name(RequestContext c, Guid? accountId) =>
        accountId is { } id && c.Store.Accounts.TryGetValue(id, out var account) ? account.DisplayName : null;

    public static Organization Org(RequestContext c, Guid organizationId) => c.Store.Organizations[organizationId];

    public static bool IsMember(RequestContext c, Guid organizationId, Guid? accountId) =>
        accountId is { } id && c.Store.Organizations.TryGetValue(organizationId, out var org) && org.Members.ContainsKey(id);

    /// <summary>Tells only the caller that one of its own layouts changed.</summary>
    public static void Mine(RequestContext c, Guid organizationId, WorkspaceChangeKind kind) =>
        c.Push(c.AccountId, new WorkspaceChangedEvent(organizationId, kind));

    /// <summary>Get*ListPreferences: the caller's layout in this organization, or the DTO defaults.</summary>
    public static CommandResponse<T> GetLayout<T>(RequestContext c, Guid organizationId, string permission) where T : class, new() =>
        c.Deny<T>(organizationId, permission, false) ?? c.Ok(Layout<T>(c, organizationId));

    /// <summary>Save*ListPreferences: refuses an invalid layout, and a stale ExpectedPreferences with Concurrency.</summary>
    public static CommandResponse<T> SaveLayout<T>(RequestContext c, Guid organizationId, string permission, T? expected, T? value,
        Func<T, bool> valid, WorkspaceChangeKind kind) where T : class, new()
    {
        if (c.Deny<T>(organizationId, permission, false) is { } denied) return denied;
        if (value is null || !valid(value)) return c.Fail<T>(ErrorType.Validation, "These list settings are not valid.");
        if (expected is not null && !Same(expected, Layout<T>(c, organizationId)))
            return c.Fail<T>(ErrorType.Concurrency, "This table changed on another client.");
        c.Store.Workspace(organizationId).Preferences[(c.AccountId, typeof(T))] = value;
        Mine(c, organizationId, kind);
        return c.Ok(value);
    }

    private static T Layout<T>(RequestContext c, Guid organizationId) where T : class, new() =>
        c.Store.Workspace(organizationId).Preferences.TryGetValue((c.AccountId, typeof(T)), out var v) ? (T)v : new T();

    /// <summary>Stores a successful reply under its OperationId so a repeat gets the same answer.</summary>
    public static CommandResponse<T> Remember<T>(Workspace w, Guid operationId, CommandResponse<T> reply)
    {
        if (reply.Success && operationId != Guid.Empty) w.Operations[operationId] = reply;
        return reply;
    }

    public static CommandResponse<T>? Repeat<T>(Workspace w, Guid operationId) =>
        operationId != Guid.Empty && w.Operations.TryGetValue(operationId, out var prior) ? prior as CommandResponse<T> : null;
}
