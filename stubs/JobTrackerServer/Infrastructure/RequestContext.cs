// Infrastructure API of the JobTracker server stand-in (for the code under Areas/):
// - ServerStore (partial, singleton): all state; add your collections in your own partial file. `Sync` guards it.
// - RequestRouter.On<TRequest,TResponse>((request, ctx) => ...): registers a WebSocket request handler. The wire
//   name is the UPPER_SNAKE of the type name (any case/underscores accepted). Handlers run under lock(ctx.Store.Sync).
// - An area is `public static class XxxArea { public static void Map(RequestRouter router) {...} }`; HTTP routes go in
//   `public static void MapHttp(WebApplication app)`. Startup finds both by reflection; no registration needed.
// - RequestContext: the signed-in account (AccountId, AccountName), Store, Ok/Fail replies (Fail sets
//   Error.CorrelationId), IsMember/Has/Deny permission checks (owner holds every key; Deny also refuses writes to a
//   feature ("jobs","quotes","invoices","customers","inventory") once the workspace's grace deadline passed),
//   WorkspaceChanged (pushed to every member's account topic after the reply; PersonalPreferences to the caller
//   only), Activity (organization activity log) and Members.
// - Preferences(orgId) / SavePreferences(orgId, p => p with {...}): the caller's PersonalPreferencesDto for that
//   organization (list preferences, job creation defaults, windows, grids live there); Save bumps Revision and pushes
//   PersonalPreferences. Conflicts on preferences answer ErrorType.Concurrency (SavedListPreferences reloads on it).
// - Stored state you may read: Store.Organizations[id] (Name, Members, OwnerId, DocumentLogo/Logo as StoredImage),
//   Store.Accounts[id] (DisplayName, Email); ImageRoutes.Serve(image) answers image bytes (404 text when null) and
//   ImageRoutes.ReadAsync(http) reads an image upload. Outside e-mail: Store.Mail.Send(to, subject, body).
// - Note: for a string result write ctx.Ok<string>(text); plain ctx.Ok(text) is the data-less Ok(message).
// - HTTP handlers: read the body first (async), then `return RequestContext.RunHttp(http, ctx => ...)`; it answers
//   401 without a valid Bearer token, runs the handler under the lock and sends the pushes afterwards. Error replies
//   of binary routes are non-2xx UTF-8 text: `Results.Text(message, statusCode: 400)`.
using CyvaTia.Security.Permissions;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Server;

public sealed class RequestContext
{
    internal RequestContext(ServerStore store, Account account, Guid deviceSessionId, string correlationId)
    {
        Store = store;
        Account = account;
        DeviceSessionId = deviceSessionId;
        CorrelationId = correlationId;
    }

    internal Account Account { get; }
    internal Guid DeviceSessionId { get; }
    internal string CorrelationId { get; }
    internal List<(Guid AccountId, string Command, object Payload)> Pushes { get; } = [];
    /// <summary>Device sessions to close after the reply, with their DeviceSessionCloseReasons text.</summary>
    internal List<(Guid SessionId, string Reason)> EndedSessions { get; } = [];

    /// <summary>The signed-in account.</summary>
    public Guid AccountId => Account.Id;
    public string AccountName => Account.DisplayName;
    public ServerStore Store { get; }

    public CommandResponse<T> Ok<T>(T data, string? message = null) => CommandResponse<T>.Ok(data, message);
    public CommandResponse Ok(string? message = null) => CommandResponse.Ok(message);
    public CommandResponse<T> Fail<T>(ErrorType type, string message) => CommandResponse<T>.Fail(type, message, CorrelationId);
    public CommandResponse Fail(ErrorType type, string message) => CommandResponse.Fail(type, message, CorrelationId);

    public bool IsMember(Guid organizationId) =>
        Store.Organizations.TryGetValue(organizationId, out var org) && org.Members.ContainsKey(AccountId);

    public bool Has(Guid organizationId, string permissionKey) =>
        Store.Organizations.TryGetValue(organizationId, out var org) && org.Members.ContainsKey(AccountId)
        && Store.EffectivePermissions(org, AccountId).Contains(permissionKey);

    /// <summary>Null when allowed; otherwise the refusal to send back.</summary>
    public CommandResponse<T>? Deny<T>(Guid organizationId, string permissionKey, bool write = true, string? feature = null)
    {
        var reason = DenyReason(organizationId, permissionKey, write, feature);
        return reason is null ? null : Fail<T>(ErrorType.AccessDenied, reason);
    }

    public CommandResponse? Deny(Guid organizationId, string permissionKey, bool write = true, string? feature = null)
    {
        var reason = DenyReason(organizationId, permissionKey, write, feature);
        return reason is null ? null : Fail(ErrorType.AccessDenied, reason);
    }

    private string? DenyReason(Guid organizationId, string permissionKey, bool write, string? feature)
    {
        if (!Store.Organizations.TryGetValue(organizationId, out var org) || !org.Members.ContainsKey(AccountId))
            return "You are not a member of this organization.";
        if (!Store.EffectivePermissions(org, AccountId).Contains(permissionKey))
            return $"You do not have permission to do this ({permissionKey}).";
        if (write && feature is not null && !Store.IsEditable(org, feature))
            return "This workspace is read-only because it has no active subscription.";
        return null;
    }

    /// <summary>Queues a WORKSPACE_CHANGED_EVENT for every member (PersonalPreferences: the caller only).</summary>
    public void WorkspaceChanged(Guid organizationId, WorkspaceChangeKind kind, Guid? recordId = null)
    {
        var payload = new WorkspaceChangedEvent(organizationId, kind, recordId);
        if (kind == WorkspaceChangeKind.PersonalPreferences)
        {
            Push(AccountId, payload);
            return;
        }
        foreach (var (accountId, _) in Members(organizationId)) Push(accountId, payload);
    }

    /// <summary>Adds an organization activity log entry.</summary>
    public void Activity(Guid organizationId, string description, string? permission = null, string? subject = null) =>
        Activity(organizationId, permission ?? "workspace.activity", description, permission, null, subject);

    internal void Activity(Guid organizationId, string eventKey, string description, string? permission, Guid? subjectId, string? subject)
    {
        if (!Store.Organizations.TryGetValue(organizationId, out var org)) return;
        org.Activity.Add(new OrganizationActivityDto
        {
            OrganizationActivityId = Guid.CreateVersion7(), EventKey = eventKey, PermissionKey = permission,
            ActorAccountId = AccountId, ActorDisplayName = AccountName, SubjectAccountId = subjectId,
            SubjectDisplayName = subject, Description = description, CreatedUtc = DateTime.UtcNow
        });
        WorkspaceChanged(organizationId, WorkspaceChangeKind.OrganizationActivity);
    }

    /// <summary>The caller's personal preferences in the organization (defaults until first saved).</summary>
    public PersonalPreferencesDto Preferences(Guid organizationId) =>
        Account.Preferences.GetValueOrDefault(organizationId) ?? new PersonalPreferencesDto();

    /// <summary>Stores the changed preferences with the next Revision and pushes PersonalPreferences to the caller.</summary>
    public PersonalPreferencesDto SavePreferences(Guid organizationId, Func<PersonalPreferencesDto, PersonalPreferencesDto> change)
    {
        var current = Preferences(organizationId);
        var saved = change(current) with { Revision = current.Revision + 1 };
        Account.Preferences[organizationId] = saved;
        WorkspaceChanged(organizationId, WorkspaceChangeKind.PersonalPreferences);
        return saved;
    }

    public IReadOnlyList<(Guid AccountId, string Name)> Members(Guid organizationId) =>
        Store.Organizations.TryGetValue(organizationId, out var org)
            ? org.Members.Keys.Select(id => (id, Store.Accounts.TryGetValue(id, out var a) ? a.DisplayName : string.Empty)).ToList()
            : [];

    internal void Push(Guid accountId, object payload)
    {
        var command = RequestRouter.WireName(payload.GetType().Name);
        if (!Pushes.Any(p => p.AccountId == accountId && p.Command == command && Equals(p.Payload, payload)))
            Pushes.Add((accountId, command, payload));
    }

    /// <summary>Runs an authenticated HTTP handler under the store lock and sends its pushes afterwards.</summary>
    public static IResult RunHttp(HttpContext http, Func<RequestContext, IResult> handler)
    {
        var store = http.RequestServices.GetRequiredService<ServerStore>();
        RequestContext? ctx;
        IResult result;
        lock (store.Sync)
        {
            ctx = store.Authenticate(http);
            if (ctx is null) return Results.Text("Your session has expired. Sign in again.", statusCode: 401);
            result = handler(ctx);
        }
        _ = store.FinishAsync(ctx);
        return result;
    }
}
