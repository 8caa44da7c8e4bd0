using CyvaTia.Security.Permissions;
using CyvaTia.Security.Permissions.Snapshots;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Addresses;
using JobTracker.Shared.DTOs.Billing;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Enums.Organizations;
using JobTracker.Shared.Security;

namespace JobTracker.Server;

public sealed record StoredImage(string Version, byte[] Bytes, string ContentType);

public sealed class Account
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required string Email { get; set; }
    public required string DisplayName { get; set; }
    public required string PasswordHash { get; set; }
    public AccountStatus Status { get; set; } = AccountStatus.PendingVerification;
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? LastLoginUtc { get; set; }
    public StoredImage? ProfileImage { get; set; }
    public Dictionary<Guid, PersonalPreferencesDto> Preferences { get; } = [];
}

public sealed class DeviceSession
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid AccountId { get; init; }
    public required string DeviceId { get; init; }
    public string DeviceName { get; set; } = string.Empty;
    public string RefreshTokenHash { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime LastAuthenticatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresUtc { get; set; }
    public string? EndReason { get; set; }
}

/// <summary>A pending e-mail verification (register or login of an unverified account).</summary>
public sealed class EmailTicket
{
    public required string Ticket { get; init; }
    public required Guid AccountId { get; init; }
    public required string Code { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public DateTime ResendAvailableUtc { get; set; }
    public int Attempts { get; set; }
}

public sealed class RecoveryCode
{
    public required Guid AccountId { get; init; }
    public required string Code { get; init; }
    public DateTime ExpiresUtc { get; init; }
    public int Attempts { get; set; }
    public string? ResetTicket { get; set; }
}

public sealed class Member
{
    public required Guid AccountId { get; init; }
    public DateTime JoinedUtc { get; init; } = DateTime.UtcNow;
    public string? PositionTitle { get; set; }
    public string? WorkPhone { get; set; }
    public HashSet<Guid> Groups { get; } = [];
    public List<OrganizationPermissionRuleDto> Rules { get; } = [];
}

public sealed class PermissionGroup
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public List<OrganizationPermissionRuleDto> Rules { get; } = [];
}

public sealed class Invite
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required string Email { get; set; }
    public string? PositionTitle { get; set; }
    public string? WorkPhone { get; set; }
    public List<Guid> Groups { get; set; } = [];
    public required Guid CreatedBy { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime ExpiresUtc { get; set; }
    public DateTime? LastDeliveryAttemptUtc { get; set; }
    public required string Code { get; set; }
    public required string Reference { get; init; }
    public required string Token { get; set; }
}

public sealed class Organization
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required string Name { get; set; }
    public required Guid OwnerId { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Rises on every access change (members, groups, rules, ownership); OrganizationAccessDto.Revision too.</summary>
    public long AccessRevision { get; set; }
    public DateTime GraceUntilUtc { get; set; }
    public Dictionary<Guid, Member> Members { get; } = [];
    public List<PermissionGroup> Groups { get; } = [];
    public List<Invite> Invites { get; } = [];
    public List<OrganizationActivityDto> Activity { get; } = [];
    public string? ContactEmail { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Fax { get; set; }
    public string? WebsiteUrl { get; set; }
    public OrganizationAddressDto PrimaryAddress { get; set; } = new();
    public AddressDetailsDto? PrimaryAddressDetails { get; set; }
    public string? PostalAddress { get; set; }
    public AddressDetailsDto? PostalAddressDetails { get; set; }
    public bool PostalAddressSameAsPrimary { get; set; }
    public StoredImage? Logo { get; set; }
    public StoredImage? DocumentLogo { get; set; }
}

public sealed partial class ServerStore
{
    public static readonly string[] Features = ["jobs", "quotes", "invoices", "customers", "inventory"];

    public ServerStore(IConfiguration settings)
    {
        Settings = settings;
        Mail = new Outbox(settings);
    }

    public IConfiguration Settings { get; }
    public SocketHub Hub { get; } = new();
    internal Outbox Mail { get; }
    internal Tokens Tokens { get; } = new();
    public Dictionary<Guid, Account> Accounts { get; } = [];
    public Dictionary<Guid, DeviceSession> Sessions { get; } = [];
    public Dictionary<string, EmailTicket> EmailTickets { get; } = new(StringComparer.Ordinal);
    public List<RecoveryCode> RecoveryCodes { get; } = [];
    public Dictionary<Guid, Organization> Organizations { get; } = [];
    public List<AppReleaseDto> Releases { get; } = [];

    public Account? FindAccount(string? email) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool IsAdministrator(Account account) =>
        (Settings.GetSection("Releases:Administrators").Get<string[]>() ?? [])
            .Any(email => string.Equals(email.Trim(), account.Email, StringComparison.OrdinalIgnoreCase));

    public AccountDto ToDto(Account a) => new()
    {
        AccountId = a.Id, DisplayName = a.DisplayName, Email = a.Email, Status = a.Status, IsAdministrator = IsAdministrator(a),
        ProfileImageVersion = a.ProfileImage?.Version, CreatedUtc = a.CreatedUtc, LastLoginUtc = a.LastLoginUtc
    };

    /// <summary>Keys held by the account: the owner holds every key; otherwise a Denied rule (group or direct) wins over a Granted one.</summary>
    public HashSet<string> EffectivePermissions(Organization org, Guid accountId)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (!org.Members.TryGetValue(accountId, out var member)) return keys;
        if (org.OwnerId == accountId)
        {
            keys.UnionWith(PermissionCatalogue.Catalog.Permissions.Select(p => p.Key.Value));
            return keys;
        }
        var rules = org.Groups.Where(g => member.Groups.Contains(g.Id)).SelectMany(g => g.Rules).Concat(member.Rules)
            .Select(r => (Parsed: PermissionSelector.TryParse(r.Selector, out var s) ? s : null, r.State))
            .Where(r => r.Parsed is not null).ToList();
        foreach (var permission in PermissionCatalogue.Catalog.Permissions)
        {
            var states = rules.Where(r => r.Parsed!.Matches(permission.Key)).Select(r => r.State).ToList();
            if (states.Contains(PermissionRuleState.Granted) && !states.Contains(PermissionRuleState.Denied))
                keys.Add(permission.Key.Value);
        }
        return keys;
    }

    public EffectivePermissionSnapshot Snapshot(Organization org, Guid accountId) =>
        new(PermissionCatalogue.Catalog.Revision, org.AccessRevision, DateTimeOffset.UtcNow, EffectivePermissions(org, accountId).ToList());

    /// <summary>Stand-in billing: never paid, so editing lasts only until the grace deadline.</summary>
    public bool IsEditable(Organization org, string feature) => DateTime.UtcNow < org.GraceUntilUtc && Features.Contains(feature);

    /// <summary>
    /// No payment is ever recorded in this stub, so this list is empty for every organization once
    /// the grace deadline passes. The server's billing keeps paid features editable.
    /// </summary>
    public WorkspaceSubscriptionDto Subscription(Organization org, Guid accountId) =>
        new(Features.Where(f => IsEditable(org, f)).ToArray(), org.OwnerId == accountId, org.GraceUntilUtc);

    public OrganizationDto ToDto(Organization org, Guid accountId) => new()
    {
        OrganizationId = org.Id, Name = org.Name, LogoImageVersion = org.Logo?.Version, IsOwner = org.OwnerId == accountId,
        CreatedUtc = org.CreatedUtc, PermissionSnapshot = Snapshot(org, accountId), Subscription = Subscription(org, accountId)
    };

    internal RequestContext ContextFor(Guid accountId, Guid sessionId, string correlationId) =>
        new(this, Accounts[accountId], sessionId, string.IsNullOrEmpty(correlationId) ? Guid.NewGuid().ToString("D") : correlationId);

    /// <summary>Null while the session is live; otherwise its DeviceSessionCloseReasons text.</summary>
    internal string? SessionEndReason(Guid sessionId) =>
        !Sessions.TryGetValue(sessionId, out var s) ? DeviceSessionCloseReasons.Revoked
        : s.EndReason ?? (s.ExpiresUtc <= DateTime.UtcNow ? DeviceSessionCloseReasons.Expired : null);

    /// <summary>Ends a device session; its sockets are closed with the reason after the reply.</summary>
    internal void EndSession(RequestContext? ctx, DeviceSession session, string reason)
    {
        session.EndReason ??= reason;
        session.RefreshTokenHash = string.Empty;
        if (ctx is not null) ctx.EndedSessions.Add((session.Id, session.EndReason));
        else _ = Hub.CloseAsync(c => c.SessionId == session.Id, session.EndReason);
    }

    /// <summary>Bearer token from the Authorization header or ?access_token=, checked against a live session.</summary>
    internal RequestContext? Authenticate(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
            : http.Request.Query["access_token"].ToString();
        if (Tokens.ReadAccessToken(token) is not { } claims) return null;
        if (!Accounts.TryGetValue(claims.AccountId, out var account) || account.Status != AccountStatus.Active) return null;
        if (SessionEndReason(claims.SessionId) is not null) return null;
        return ContextFor(account.Id, claims.SessionId, string.Empty);
    }

    /// <summary>Sends the pushes of a finished request and closes the sessions it ended.</summary>
    public async Task FinishAsync(RequestContext ctx)
    {
        await Hub.DeliverAsync(ctx.Pushes);
        foreach (var (sessionId, reason) in ctx.EndedSessions)
            await Hub.CloseAsync(c => c.SessionId == sessionId, reason);
    }

    /// <summary>Closes sockets of sessions that expired.</summary>
    internal void StartHousekeeping(CancellationToken stopping) => _ = Task.Run(async () =>
    {
        while (!stopping.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(15), stopping).ContinueWith(_ => { });
            List<DeviceSession> expired;
            lock (Sync) expired = Sessions.Values.Where(s => s.EndReason is null && s.ExpiresUtc <= DateTime.UtcNow).ToList();
            foreach (var session in expired)
                lock (Sync) EndSession(null, session, DeviceSessionCloseReasons.Expired);
        }
    });

    /// <summary>Pushes ORGANIZATION_CONTEXT_CHANGED_EVENT after raising the access revision, to every member and to <paramref name="also"/>.</summary>
    internal void AccessChanged(RequestContext ctx, Organization org, params Guid[] also)
    {
        org.AccessRevision++;
        var payload = new JobTracker.Shared.Commands.Events.Organizations.OrganizationContextChangedEvent(org.Id, org.AccessRevision);
        foreach (var id in org.Members.Keys.Concat(also).Distinct()) ctx.Push(id, payload);
        ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
    }
}
