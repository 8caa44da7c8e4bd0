using CyvaTia.Security.Permissions;
using JobTracker.Shared;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Organizations;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Permissions;

namespace JobTracker.Server;

/// <summary>Organizations, their profile, members, invites, permission groups and rules, ownership and activity.</summary>
public static class OrganizationsArea
{
    private const string AccessChangedElsewhere = "Access settings changed elsewhere. The latest settings were loaded.";
    private static readonly TimeSpan InviteLifetime = TimeSpan.FromDays(7);
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Map(RequestRouter router)
    {
        router.On<CreateOrganizationAction, CommandResponse<OrganizationDto>>(Create);
        router.On<GetMyOrganizationsRequest, CommandResponse<List<OrganizationDto>>>((_, ctx) => ctx.Ok(ctx.Store.Organizations.Values
            .Where(o => o.Members.ContainsKey(ctx.AccountId)).OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
            .Select(o => ctx.Store.ToDto(o, ctx.AccountId)).ToList()));
        router.On<GetOrganizationProfileRequest, CommandResponse<OrganizationProfileDto>>((r, ctx) =>
            ctx.Deny<OrganizationProfileDto>(r.OrganizationId, OrganizationPermissionKeys.DetailsView, false)
            ?? ctx.Ok(Profile(ctx.Store.Organizations[r.OrganizationId])));
        router.On<UpdateOrganizationProfileAction, CommandResponse<OrganizationProfileDto>>(UpdateProfile);
        router.On<GetOrganizationMembersRequest, CommandResponse<OrganizationMembersDto>>((r, ctx) =>
            ctx.Deny<OrganizationMembersDto>(r.OrganizationId, OrganizationPermissionKeys.MembersView, false) ?? ctx.Ok(Members(ctx, Org(ctx, r.OrganizationId))));
        router.On<GetOrganizationPermissionGroupsRequest, CommandResponse<List<OrganizationPermissionGroupSummaryDto>>>((r, ctx) =>
            !ctx.IsMember(r.OrganizationId) ? ctx.Fail<List<OrganizationPermissionGroupSummaryDto>>(ErrorType.AccessDenied, "You are not a member of this organization.")
            : ctx.Ok(Org(ctx, r.OrganizationId).Groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Select(Summary).ToList()));
        router.On<GetOrganizationAccessRequest, CommandResponse<OrganizationAccessDto>>((r, ctx) =>
            ctx.Deny<OrganizationAccessDto>(r.OrganizationId, OrganizationPermissionKeys.AccessManage, false) ?? ctx.Ok(Access(ctx, Org(ctx, r.OrganizationId))));
        router.On<GetOrganizationActivityRequest, CommandResponse<OrganizationActivityPageDto>>(Activity);

        router.On<InviteOrganizationMemberAction, CommandResponse>(Invite);
        router.On<UpdateOrganizationInviteAction, CommandResponse>(UpdateInvite);
        router.On<ResendOrganizationInviteAction, CommandResponse>((r, ctx) => WithInvite(ctx, r.OrganizationId, r.OrganizationInviteId, (org, invite) =>
        {
            invite.ExpiresUtc = DateTime.UtcNow + InviteLifetime;
            Deliver(ctx, org, invite);
            ctx.Activity(org.Id, OrganizationActivityKeys.InviteResent, $"Resent the invitation to {invite.Email}", OrganizationPermissionKeys.MembersInvite, null, invite.Email);
            return ctx.Ok("The invitation was sent again.");
        }));
        router.On<RevokeOrganizationInviteAction, CommandResponse>((r, ctx) => WithInvite(ctx, r.OrganizationId, r.OrganizationInviteId, (org, invite) =>
        {
            org.Invites.Remove(invite);
            ctx.Activity(org.Id, OrganizationActivityKeys.InviteRevoked, $"Revoked the invitation to {invite.Email}", OrganizationPermissionKeys.MembersInvite, null, invite.Email);
            ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
            return ctx.Ok("The invitation was revoked.");
        }));
        router.On<RedeemOrganizationInviteAction, CommandResponse<OrganizationDto>>(Redeem);

        router.On<UpdateOrganizationMemberAction, CommandResponse>((r, ctx) =>
        {
            if (ctx.Deny(r.OrganizationId, OrganizationPermissionKeys.MembersManage) is { } denied) return denied;
            var org = Org(ctx, r.OrganizationId);
            if (!org.Members.TryGetValue(r.AccountId, out var member)) return ctx.Fail(ErrorType.NotFound, "That member was not found.");
            if ((Problem(r.PositionTitle, CustomerLimits.Name, "position") ?? Problem(r.WorkPhone, CustomerLimits.Phone, "work phone")) is { } problem)
                return ctx.Fail(ErrorType.Validation, problem);
            member.PositionTitle = Clean(r.PositionTitle);
            member.WorkPhone = Clean(r.WorkPhone);
            var name = Name(ctx, r.AccountId);
            ctx.Activity(org.Id, OrganizationActivityKeys.MemberUpdated, $"Updated {name}'s details", OrganizationPermissionKeys.MembersManage, r.AccountId, name);
            ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
            return ctx.Ok("Saved.");
        });
        router.On<UpdateMyOrganizationMemberAction, CommandResponse>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return ctx.Fail(ErrorType.AccessDenied, "You are not a member of this organization.");
            if (Problem(r.WorkPhone, CustomerLimits.Phone, "work phone") is { } problem) return ctx.Fail(ErrorType.Validation, problem);
            var org = Org(ctx, r.OrganizationId);
            org.Members[ctx.AccountId].WorkPhone = Clean(r.WorkPhone);
            ctx.Activity(org.Id, OrganizationActivityKeys.MemberUpdated, "Updated their work phone", null, ctx.AccountId, ctx.AccountName);
            ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
            return ctx.Ok("Saved.");
        });
        router.On<RemoveOrganizationMemberAction, CommandResponse>((r, ctx) =>
        {
            if (ctx.Deny(r.OrganizationId, OrganizationPermissionKeys.MembersManage) is { } denied) return denied;
            var org = Org(ctx, r.OrganizationId);
            if (!org.Members.ContainsKey(r.AccountId)) return ctx.Fail(ErrorType.NotFound, "That member was not found.");
            if (r.AccountId == org.OwnerId) return ctx.Fail(ErrorType.Validation, "The owner cannot be removed. Transfer ownership first.");
            if (r.AccountId == ctx.AccountId) return ctx.Fail(ErrorType.Validation, "Use Leave organisation to remove yourself.");
            var name = Name(ctx, r.AccountId);
            org.Members.Remove(r.AccountId);
            ctx.Activity(org.Id, OrganizationActivityKeys.MemberRemoved, $"Removed {name}", OrganizationPermissionKeys.MembersManage, r.AccountId, name);
            ctx.Store.AccessChanged(ctx, org, r.AccountId);
            return ctx.Ok($"{name} was removed.");
        });
        router.On<LeaveOrganizationAction, CommandResponse>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return ctx.Fail(ErrorType.AccessDenied, "You are not a member of this organization.");
            var org = Org(ctx, r.OrganizationId);
            if (org.OwnerId == ctx.AccountId) return ctx.Fail(ErrorType.Validation, "Transfer ownership before leaving the organisation.");
            org.Members.Remove(ctx.AccountId);
            ctx.Activity(org.Id, OrganizationActivityKeys.MemberLeft, $"{ctx.AccountName} left the organisation", null, ctx.AccountId, ctx.AccountName);
            ctx.Store.AccessChanged(ctx, org, ctx.AccountId);
            return ctx.Ok("You left the organisation.");
        });
        router.On<TransferOrganizationOwnershipAction, CommandResponse>(Transfer);

        router.On<CreateOrganizationPermissionGroupAction, CommandResponse<OrganizationAccessDto>>((r, ctx) => ChangeAccess(ctx, r.OrganizationId, r.ExpectedRevision, org =>
        {
            if (org.Groups.Any(g => g.Id == r.PermissionGroupId) || r.PermissionGroupId == Guid.Empty)
                return "That permission group already exists.";
            if (GroupProblem(org, r.PermissionGroupId, r.Name, r.Description) is { } problem) return problem;
            org.Groups.Add(new PermissionGroup { Id = r.PermissionGroupId, Name = r.Name.Trim(), Description = r.Description?.Trim() ?? string.Empty });
            ctx.Activity(org.Id, OrganizationActivityKeys.AccessGroupCreated, $"Created the permission group {r.Name.Trim()}", OrganizationPermissionKeys.AccessManage, null, r.Name.Trim());
            return null;
        }));
        router.On<UpdateOrganizationPermissionGroupAction, CommandResponse<OrganizationAccessDto>>((r, ctx) => ChangeAccess(ctx, r.OrganizationId, r.ExpectedRevision, org =>
        {
            if (org.Groups.FirstOrDefault(g => g.Id == r.PermissionGroupId) is not { } group) return NotFound;
            if (GroupProblem(org, r.PermissionGroupId, r.Name, r.Description) is { } problem) return problem;
            group.Name = r.Name.Trim();
            group.Description = r.Description?.Trim() ?? string.Empty;
            ctx.Activity(org.Id, OrganizationActivityKeys.AccessGroupUpdated, $"Updated the permission group {group.Name}", OrganizationPermissionKeys.AccessManage, null, group.Name);
            return null;
        }));
        router.On<DeleteOrganizationPermissionGroupAction, CommandResponse<OrganizationAccessDto>>((r, ctx) => ChangeAccess(ctx, r.OrganizationId, r.ExpectedRevision, org =>
        {
            if (org.Groups.FirstOrDefault(g => g.Id == r.PermissionGroupId) is not { } group) return NotFound;
            org.Groups.Remove(group);
            foreach (var member in org.Members.Values) member.Groups.Remove(group.Id);
            foreach (var invite in org.Invites) invite.Groups.Remove(group.Id);
            ctx.Activity(org.Id, OrganizationActivityKeys.AccessGroupDeleted, $"Deleted the permission group {group.Name}", OrganizationPermissionKeys.AccessManage, null, group.Name);
            return null;
        }));
        router.On<SetOrganizationPermissionGroupRuleAction, CommandResponse<OrganizationAccessDto>>((r, ctx) => ChangeAccess(ctx, r.OrganizationId, r.ExpectedRevision, org =>
        {
            if (org.Groups.FirstOrDefault(g => g.Id == r.PermissionGroupId) is not { } group) return NotFound;
            if (SetRule(group.Rules, r.Selector, r.State) is { } problem) return problem;
            ctx.Activity(org.Id, OrganizationActivityKeys.AccessGroupRuleChanged, $"Set {r.Selector} to {r.State} for {group.Name}", OrganizationPermissionKeys.AccessManage, null, group.Name);
            return null;
        }));
        router.On<SetOrganizationMemberPermissionRuleAction, CommandResponse<OrganizationAccessDto>>((r, ctx) => ChangeAccess(ctx, r.OrganizationId, r.ExpectedRevision, org =>
        {
            if (MemberProblem(org, r.AccountId, out var member) is { } missing) return missing;
            if (SetRule(member!.Rules, r.Selector, r.State) is { } problem) return problem;
            var name = Name(ctx, r.AccountId);
            ctx.Activity(org.Id, OrganizationActivityKeys.AccessMemberRuleChanged, $"Set {r.Selector} to {r.State} for {name}", OrganizationPermissionKeys.AccessManage, r.AccountId, name);
            return null;
        }));
        router.On<SetOrganizationMemberPermissionGroupAction, CommandResponse<OrganizationAccessDto>>((r, ctx) => ChangeAccess(ctx, r.OrganizationId, r.ExpectedRevision, org =>
        {
            if (MemberProblem(org, r.AccountId, out var member) is { } missing) return missing;
            if (org.Groups.FirstOrDefault(g => g.Id == r.PermissionGroupId) is not { } group) return NotFound;
            if (r.IsAssigned) member!.Groups.Add(group.Id);
            else member!.Groups.Remove(group.Id);
            var name = Name(ctx, r.AccountId);
            ctx.Activity(org.Id, OrganizationActivityKeys.AccessMemberGroupChanged,
                r.IsAssigned ? $"Added {name} to {group.Name}" : $"Removed {name} from {group.Name}", OrganizationPermissionKeys.AccessManage, r.AccountId, name);
            return null;
        }));
    }

    private const string NotFound = "not-found";

    private static Organization Org(RequestContext ctx, Guid id) => ctx.Store.Organizations[id];

    private static string Name(RequestContext ctx, Guid accountId) =>
        ctx.Store.Accounts.TryGetValue(accountId, out var a) ? a.DisplayName : "A former member";

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Problem(string? value, int max, string field) =>
        value is not null && value.Trim().Length > max ? $"The {field} is too long (up to {max} characters)." : null;

    private static OrganizationPermissionGroupSummaryDto Summary(PermissionGroup g) =>
        new() { PermissionGroupId = g.Id, Name = g.Name, Description = g.Description };

    private static CommandResponse<OrganizationDto> Create(CreateOrganizationAction r, RequestContext ctx)
    {
        var name = r.OrganizationName?.Trim() ?? string.Empty;
        if (name.Length is 0 or > CustomerLimits.Name) return ctx.Fail<OrganizationDto>(ErrorType.Validation, $"Enter an organisation name of up to {CustomerLimits.Name} characters.");
        var graceDays = ctx.Store.Settings.GetValue("Billing:GraceDays", 7.0);
        var org = new Organization { Name = name, OwnerId = ctx.AccountId };
        org.GraceUntilUtc = org.CreatedUtc.AddDays(graceDays);
        org.Members[ctx.AccountId] = new Member { AccountId = ctx.AccountId };
        ctx.Store.Organizations[org.Id] = org;
        ctx.Activity(org.Id, OrganizationActivityKeys.OrganizationCreated, $"Created the organisation {name}", null, null, null);
        ctx.Store.AccessChanged(ctx, org);
        return ctx.Ok(ctx.Store.ToDto(org, ctx.AccountId));
    }

    private static OrganizationProfileDto Profile(Organization o) => new()
    {
        OrganizationId = o.Id, Name = o.Name, ContactEmail = o.ContactEmail, Phone = o.Phone, Mobile = o.Mobile, Fax = o.Fax,
        WebsiteUrl = o.WebsiteUrl, LogoImageVersion = o.Logo?.Version, DocumentLogoVersion = o.DocumentLogo?.Version,
        PrimaryAddress = o.PrimaryAddress, PrimaryAddressDetails = o.PrimaryAddressDetails, PostalAddress = o.PostalAddress,
        PostalAddressDetails = o.PostalAddressDetails, PostalAddressSameAsPrimary = o.PostalAddressSameAsPrimary,
        CreatedUtc = o.CreatedUtc, UpdatedUtc = o.UpdatedUtc
    };

    private static CommandResponse<OrganizationProfileDto> UpdateProfile(UpdateOrganizationProfileAction r, RequestContext ctx)
    {
        if (ctx.Deny<OrganizationProfileDto>(r.OrganizationId, OrganizationPermissionKeys.DetailsEdit) is { } denied) return denied;
        var name = r.Name?.Trim() ?? string.Empty;
        var problem = name.Length is 0 or > CustomerLimits.Name ? $"Enter an organisation name of up to {CustomerLimits.Name} characters." : null;
        problem ??= Problem(r.ContactEmail, CustomerLimits.Email, "email") ?? Problem(r.Phone, CustomerLimits.Phone, "phone")
            ?? Problem(r.Mobile, CustomerLimits.Phone, "mobile") ?? Problem(r.Fax, CustomerLimits.Phone, "fax")
            ?? Problem(r.WebsiteUrl, CustomerLimits.Website, "website") ?? Problem(r.PostalAddress, CustomerLimits.Address, "postal address")
            ?? Problem(r.PrimaryAddress?.FormattedAddress, AddressLimits.FormattedAddress, "address")
            ?? Problem(r.PrimaryAddress?.AddressLine1, AddressLimits.AddressLine, "address line")
            ?? Problem(r.PrimaryAddress?.AddressLine2, AddressLimits.AddressLine, "address line")
            ?? Problem(r.PrimaryAddress?.Locality, AddressLimits.AddressLocality, "locality")
            ?? Problem(r.PrimaryAddress?.PostalCode, AddressLimits.PostalCode, "postcode")
            ?? Problem(r.PrimaryAddress?.Country, AddressLimits.Country, "country");
        if (r.ContactEmail is { Length: > 0 } email && !string.IsNullOrWhiteSpace(email) && !email.Contains('@')) problem ??= "Enter a valid contact email.";
        if (problem is not null) return ctx.Fail<OrganizationProfileDto>(ErrorType.Validation, problem);
        var org = Org(ctx, r.OrganizationId);
        var renamed = org.Name != name;
        org.Name = name;
        org.ContactEmail = Clean(r.ContactEmail);
        org.Phone = Clean(r.Phone);
        org.Mobile = Clean(r.Mobile);
        org.Fax = Clean(r.Fax);
        org.WebsiteUrl = Clean(r.WebsiteUrl);
        org.PrimaryAddress = r.PrimaryAddress ?? new OrganizationAddressDto();
        org.PrimaryAddressDetails = r.PrimaryAddressDetails;
        org.PostalAddressSameAsPrimary = r.PostalAddressSameAsPrimary;
        org.PostalAddress = r.PostalAddressSameAsPrimary ? null : Clean(r.PostalAddress);
        org.PostalAddressDetails = r.PostalAddressSameAsPrimary ? null : r.PostalAddressDetails;
        org.UpdatedUtc = DateTime.UtcNow;
        ctx.Activity(org.Id, "organization.profile.updated", "Updated the organisation details", OrganizationPermissionKeys.DetailsEdit, null, null);
        if (renamed) ctx.Store.AccessChanged(ctx, org);
        else ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
        return ctx.Ok(Profile(org));
    }

    private static OrganizationMembersDto Members(RequestContext ctx, Organization org)
    {
        var groups = org.Groups.ToDictionary(g => g.Id);
        List<OrganizationPermissionGroupSummaryDto> Summaries(IEnumerable<Guid> ids) =>
            ids.Where(groups.ContainsKey).Select(id => Summary(groups[id])).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new OrganizationMembersDto
        {
            Members = org.Members.Values.Select(m => (Member: m, Account: ctx.Store.Accounts[m.AccountId]))
                .OrderByDescending(x => x.Member.AccountId == org.OwnerId).ThenBy(x => x.Account.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(x => new OrganizationMemberDto
                {
                    AccountId = x.Account.Id, ProfileImageVersion = x.Account.ProfileImage?.Version, DisplayName = x.Account.DisplayName,
                    Email = x.Account.Email, PositionTitle = x.Member.PositionTitle, WorkPhone = x.Member.WorkPhone,
                    IsOwner = x.Account.Id == org.OwnerId, JoinedUtc = x.Member.JoinedUtc, PermissionGroups = Summaries(x.Member.Groups)
                }).ToList(),
            Invitations = ctx.Has(org.Id, OrganizationPermissionKeys.MembersInvite) || ctx.Has(org.Id, OrganizationPermissionKeys.MembersManage)
                ? org.Invites.OrderByDescending(i => i.CreatedUtc).Select(i => new OrganizationInviteDto
                {
                    OrganizationInviteId = i.Id, Email = i.Email, PositionTitle = i.PositionTitle, WorkPhone = i.WorkPhone,
                    Status = i.ExpiresUtc <= DateTime.UtcNow ? OrganizationInviteStatus.Expired
                        : i.LastDeliveryAttemptUtc is null ? OrganizationInviteStatus.PendingDelivery : OrganizationInviteStatus.Delivered,
                    CreatedByDisplayName = Name(ctx, i.CreatedBy), PermissionGroups = Summaries(i.Groups), CreatedUtc = i.CreatedUtc,
                    ExpiresUtc = i.ExpiresUtc, LastDeliveryAttemptUtc = i.LastDeliveryAttemptUtc
                }).ToList()
                : [],
            AssignablePermissionGroups = ctx.Has(org.Id, OrganizationPermissionKeys.AccessManage)
                ? org.Groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Select(Summary).ToList() : []
        };
    }

    private static OrganizationAccessDto Access(RequestContext ctx, Organization org) => new()
    {
        Revision = org.AccessRevision,
        CatalogRevision = PermissionCatalogue.Catalog.Revision,
        CallerPermissionSnapshot = ctx.Store.Snapshot(org, ctx.AccountId),
        Categories = PermissionCatalogue.Catalog.Categories.Select(c => new OrganizationPermissionCategoryDto
        {
            Key = c.Key.Value, Name = c.DisplayName, Description = c.Description,
            Permissions = PermissionCatalogue.Catalog.GetPermissions(c.Key.Value)
                .Select(p => new OrganizationPermissionDefinitionDto { Key = p.Key.Value, Name = p.DisplayName, Description = p.Description }).ToList()
        }).ToList(),
        Groups = org.Groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Select(g => new OrganizationPermissionGroupDto
        {
            PermissionGroupId = g.Id, Name = g.Name, Description = g.Description, Rules = g.Rules.ToList()
        }).ToList(),
        Members = org.Members.Values.Select(m => ctx.Store.Accounts[m.AccountId] is var a ? new OrganizationAccessMemberDto
        {
            AccountId = a.Id, DisplayName = a.DisplayName, Email = a.Email, IsOwner = a.Id == org.OwnerId,
            PermissionGroupIds = m.Groups.ToList(), DirectRules = m.Rules.ToList()
        } : null!).OrderByDescending(m => m.IsOwner).ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToList()
    };

    /// <summary>An access change: access.manage, the ExpectedRevision (StateChanged on a mismatch), then the change and the pushes.</summary>
    private static CommandResponse<OrganizationAccessDto> ChangeAccess(RequestContext ctx, Guid organizationId, long expectedRevision, Func<Organization, string?> change)
    {
        if (ctx.Deny<OrganizationAccessDto>(organizationId, OrganizationPermissionKeys.AccessManage) is { } denied) return denied;
        var org = Org(ctx, organizationId);
        if (expectedRevision != org.AccessRevision) return ctx.Fail<OrganizationAccessDto>(ErrorType.StateChanged, AccessChangedElsewhere);
        if (change(org) is { } problem)
            return ctx.Fail<OrganizationAccessDto>(problem == NotFound ? ErrorType.NotFound : ErrorType.Validation,
                problem == NotFound ? "That permission group or member no longer exists." : problem);
        ctx.Store.AccessChanged(ctx, org);
        return ctx.Ok(Access(ctx, org));
    }

    private static string? GroupProblem(Organization org, Guid id, string? name, string? description)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length is 0 or > 100) return "Enter a group name of up to 100 characters.";
        if ((description?.Trim().Length ?? 0) > 500) return "The description is too long (up to 500 characters).";
        return org.Groups.Any(g => g.Id != id && string.Equals(g.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            ? "Another permission group already has that name." : null;
    }

    private static string? MemberProblem(Organization org, Guid accountId, out Member? member)
    {
        if (!org.Members.TryGetValue(accountId, out member)) return NotFound;
        return accountId == org.OwnerId ? "The owner always holds every permission." : null;
    }

    private static string? SetRule(List<OrganizationPermissionRuleDto> rules, string? selectorText, PermissionRuleState state)
    {
        if (!PermissionSelector.TryParse(selectorText?.Trim(), out var selector) || !PermissionCatalogue.Catalog.IsKnownSelector(selector))
            return $"'{selectorText}' is not a permission, an area such as 'jobs.*', or '*'.";
        if (!Enum.IsDefined(state)) return "Choose allow, deny or clear.";
        rules.RemoveAll(rule => rule.Selector == selector.Value);
        if (state != PermissionRuleState.Unset) rules.Add(new OrganizationPermissionRuleDto { Selector = selector.Value, State = state });
        return null;
    }

    private static CommandResponse<OrganizationActivityPageDto> Activity(GetOrganizationActivityRequest r, RequestContext ctx)
    {
        if (ctx.Deny<OrganizationActivityPageDto>(r.OrganizationId, OrganizationPermissionKeys.ActivityView, false) is { } denied) return denied;
        var all = Org(ctx, r.OrganizationId).Activity;
        var search = r.Search?.Trim() ?? string.Empty;
        if (search.Length > CustomerLimits.Search) return ctx.Fail<OrganizationActivityPageDto>(ErrorType.Validation, "The search text is too long.");
        IEnumerable<OrganizationActivityDto> items = all;
        if (r.ActorAccountIds is { Length: > 0 } actors) items = items.Where(a => actors.Contains(a.ActorAccountId));
        if (r.PermissionKeys is { Length: > 0 } keys) items = items.Where(a => a.PermissionKey is not null && keys.Contains(a.PermissionKey));
        if (search.Length > 0)
            items = items.Where(a => new[] { a.Description, a.ActorDisplayName, a.SubjectDisplayName, a.EventKey, a.PermissionKey }
                .Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
        Func<OrganizationActivityDto, object?> key = r.SortBy switch
        {
            DirectoryColumn.Actor => a => a.ActorDisplayName.ToUpperInvariant(),
            DirectoryColumn.Description => a => a.Description.ToUpperInvariant(),
            DirectoryColumn.Permission => a => a.PermissionKey ?? string.Empty,
            DirectoryColumn.Subject => a => a.SubjectDisplayName?.ToUpperInvariant() ?? string.Empty,
            DirectoryColumn.Event => a => a.EventKey,
            _ => a => a.CreatedUtc
        };
        var sorted = (r.Descending ? items.OrderByDescending(key) : items.OrderBy(key)).ThenByDescending(a => a.CreatedUtc).ToList();
        var size = Math.Clamp(r.PageSize, 1, 200);
        var pages = Math.Max(1, (sorted.Count + size - 1) / size);
        var page = Math.Clamp(r.PageNumber, 1, pages);
        return ctx.Ok(new OrganizationActivityPageDto
        {
            PageNumber = page, PageSize = size, TotalCount = sorted.Count, PageCount = pages,
            People = all.GroupBy(a => a.ActorAccountId).Select(g => new OrganizationActivityActorDto(g.Key, g.Last().ActorDisplayName))
                .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray(),
            Permissions = all.Select(a => a.PermissionKey).OfType<string>().Distinct().Order(StringComparer.Ordinal).ToArray(),
            Items = sorted.Skip((page - 1) * size).Take(size).ToList()
        });
    }

    private static CommandResponse Invite(InviteOrganizationMemberAction r, RequestContext ctx)
    {
        if (ctx.Deny(r.OrganizationId, OrganizationPermissionKeys.MembersInvite) is { } denied) return denied;
        var org = Org(ctx, r.OrganizationId);
        var email = r.Email?.Trim() ?? string.Empty;
        if (email.Length is < 3 or > 254 || email.IndexOf('@') <= 0 || email.Any(char.IsWhiteSpace)) return ctx.Fail(ErrorType.Validation, "Enter a valid email address.");
        if ((Problem(r.PositionTitle, CustomerLimits.Name, "position") ?? Problem(r.WorkPhone, CustomerLimits.Phone, "work phone")) is { } problem)
            return ctx.Fail(ErrorType.Validation, problem);
        if (org.Members.Keys.Any(id => string.Equals(ctx.Store.Accounts[id].Email, email, StringComparison.OrdinalIgnoreCase)))
            return ctx.Fail(ErrorType.Validation, "That person is already a member.");
        if (GroupsProblem(ctx, org, r.PermissionGroupIds) is { } groups) return groups;
        var invite = org.Invites.FirstOrDefault(i => string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase));
        if (invite is null)
        {
            invite = new Invite { Email = email, CreatedBy = ctx.AccountId, Code = NewCode(ctx.Store), Reference = Tokens.NewSecret(12), Token = Tokens.NewSecret() };
            org.Invites.Add(invite);
        }
        invite.PositionTitle = Clean(r.PositionTitle);
        invite.WorkPhone = Clean(r.WorkPhone);
        invite.Groups = r.PermissionGroupIds?.Distinct().ToList() ?? [];
        invite.ExpiresUtc = DateTime.UtcNow + InviteLifetime;
        Deliver(ctx, org, invite);
        ctx.Activity(org.Id, OrganizationActivityKeys.InviteCreated, $"Invited {email}", OrganizationPermissionKeys.MembersInvite, null, email);
        ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
        return ctx.Ok($"An invitation was sent to {email}.");
    }

    private static CommandResponse? GroupsProblem(RequestContext ctx, Organization org, List<Guid>? ids)
    {
        if (ids is not { Count: > 0 }) return null;
        if (!ctx.Has(org.Id, OrganizationPermissionKeys.AccessManage)) return ctx.Fail(ErrorType.AccessDenied, "You do not have permission to assign permission groups.");
        return ids.All(id => org.Groups.Any(g => g.Id == id)) ? null : ctx.Fail(ErrorType.NotFound, "A chosen permission group no longer exists.");
    }

    private static CommandResponse UpdateInvite(UpdateOrganizationInviteAction r, RequestContext ctx) =>
        WithInvite(ctx, r.OrganizationId, r.OrganizationInviteId, (org, invite) =>
        {
            if ((Problem(r.PositionTitle, CustomerLimits.Name, "position") ?? Problem(r.WorkPhone, CustomerLimits.Phone, "work phone")) is { } problem)
                return ctx.Fail(ErrorType.Validation, problem);
            if (r.PermissionGroupIds is not null && !invite.Groups.ToHashSet().SetEquals(r.PermissionGroupIds)
                && GroupsProblem(ctx, org, r.PermissionGroupIds) is { } groups) return groups;
            invite.PositionTitle = Clean(r.PositionTitle);
            invite.WorkPhone = Clean(r.WorkPhone);
            if (r.PermissionGroupIds is not null) invite.Groups = r.PermissionGroupIds.Distinct().ToList();
            ctx.Activity(org.Id, OrganizationActivityKeys.InviteUpdated, $"Updated the invitation to {invite.Email}", OrganizationPermissionKeys.MembersInvite, null, invite.Email);
            ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
            return ctx.Ok("Saved.");
        });

    private static CommandResponse WithInvite(RequestContext ctx, Guid organizationId, Guid inviteId, Func<Organization, Invite, CommandResponse> action)
    {
        if (ctx.Deny(organizationId, OrganizationPermissionKeys.MembersInvite) is { } denied) return denied;
        var org = Org(ctx, organizationId);
        return org.Invites.FirstOrDefault(i => i.Id == inviteId) is { } invite ? action(org, invite) : ctx.Fail(ErrorType.NotFound, "That invitation no longer exists.");
    }

    private static string NewCode(ServerStore store)
    {
        while (true)
        {
            var code = new string(Enumerable.Range(0, 8).Select(_ => CodeAlphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
            if (!store.Organizations.Values.SelectMany(o => o.Invites).Any(i => i.Code == code)) return code;
        }
    }

    /// <summary>E-mail stand-in: the code and link go to the outbox.</summary>
    private static void Deliver(RequestContext ctx, Organization org, Invite invite)
    {
        invite.LastDeliveryAttemptUtc = DateTime.UtcNow;
        ctx.Store.Mail.Send(invite.Email, $"{ctx.AccountName} invited you to {org.Name} on JobTracker",
            $"Your invitation code is {invite.Code}.\nOr open jobtracker://invite?reference={invite.Reference}&token={invite.Token}\nIt expires at {invite.ExpiresUtc:u}.");
    }

    internal static string NormalizeCode(string? code) =>
        new((code ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>The live invite named by a typed code or by a link's reference and token.</summary>
    internal static (Organization Org, Invite Invite)? FindInvite(ServerStore store, string? code, string? reference, string? token)
    {
        var typed = NormalizeCode(code);
        foreach (var org in store.Organizations.Values)
            foreach (var invite in org.Invites)
                if (invite.ExpiresUtc > DateTime.UtcNow && (typed.Length > 0 ? invite.Code == typed
                        : !string.IsNullOrEmpty(reference) && invite.Reference == reference && invite.Token == token))
                    return (org, invite);
        return null;
    }

    private static CommandResponse<OrganizationDto> Redeem(RedeemOrganizationInviteAction r, RequestContext ctx)
    {
        if (FindInvite(ctx.Store, r.Code, r.Reference, r.Token) is not var (org, invite))
            return ctx.Fail<OrganizationDto>(ErrorType.NotFound, "That invitation is invalid or expired.");
        if (!string.Equals(invite.Email, ctx.Account.Email, StringComparison.OrdinalIgnoreCase))
            return ctx.Fail<OrganizationDto>(ErrorType.AccessDenied, "This invitation was sent to another email address.");
        org.Invites.Remove(invite);
        if (!org.Members.ContainsKey(ctx.AccountId))
        {
            var member = new Member { AccountId = ctx.AccountId, PositionTitle = invite.PositionTitle, WorkPhone = invite.WorkPhone };
            member.Groups.UnionWith(invite.Groups.Where(id => org.Groups.Any(g => g.Id == id)));
            org.Members[ctx.AccountId] = member;
            ctx.Activity(org.Id, OrganizationActivityKeys.MemberJoined, $"{ctx.AccountName} joined the organisation", null, ctx.AccountId, ctx.AccountName);
            ctx.Store.AccessChanged(ctx, org);
        }
        return ctx.Ok(ctx.Store.ToDto(org, ctx.AccountId), $"You joined {org.Name}.");
    }

    private static CommandResponse Transfer(TransferOrganizationOwnershipAction r, RequestContext ctx)
    {
        if (!ctx.IsMember(r.OrganizationId)) return ctx.Fail(ErrorType.AccessDenied, "You are not a member of this organization.");
        var org = Org(ctx, r.OrganizationId);
        if (org.OwnerId != ctx.AccountId) return ctx.Fail(ErrorType.AccessDenied, "Only the owner can transfer ownership.");
        if (!Tokens.VerifyPassword(r.CurrentPassword, ctx.Account.PasswordHash)) return ctx.Fail(ErrorType.Validation, "Your current password is not correct.");
        if (!string.Equals(r.OrganizationNameConfirmation?.Trim(), org.Name, StringComparison.Ordinal))
            return ctx.Fail(ErrorType.Validation, $"Type {org.Name} exactly to confirm the transfer.");
        if (r.NewOwnerAccountId == ctx.AccountId || !org.Members.ContainsKey(r.NewOwnerAccountId))
            return ctx.Fail(ErrorType.NotFound, "Choose another member of the organisation.");
        var groups = r.LeaveOrganization ? [] : r.OutgoingOwnerPermissionGroupIds ?? [];
        if (!groups.All(id => org.Groups.Any(g => g.Id == id))) return ctx.Fail(ErrorType.NotFound, "A chosen permission group no longer exists.");
        org.OwnerId = r.NewOwnerAccountId;
        if (r.LeaveOrganization) org.Members.Remove(ctx.AccountId);
        else
        {
            var outgoing = org.Members[ctx.AccountId];
            outgoing.Groups.Clear();
            outgoing.Groups.UnionWith(groups);
            outgoing.Rules.Clear();
        }
        var name = Name(ctx, r.NewOwnerAccountId);
        ctx.Activity(org.Id, OrganizationActivityKeys.OwnershipTransferred, $"Transferred ownership to {name}", null, r.NewOwnerAccountId, name);
        if (r.LeaveOrganization)
            ctx.Activity(org.Id, OrganizationActivityKeys.MemberLeft, $"{ctx.AccountName} left the organisation", null, ctx.AccountId, ctx.AccountName);
        ctx.Store.AccessChanged(ctx, org, ctx.AccountId);
        return ctx.Ok($"{name} now owns {org.Name}.");
    }
}
