/*
 * Sends every organization operation to the server by turning its arguments into a request or
 * action object and passing it to the one injected IConnectionService. Two methods,
 * UpdateProfileAsync and GetActivityAsync, forward an object the caller has already built. No
 * method awaits, so each returns the connection's own task and holds no state between calls; the
 * connection is the only field. Collections of permission group ids are deduplicated before
 * sending. A null collection is handled differently per method: UpdateInviteAsync passes it on as
 * null, while the invite and ownership-transfer methods throw.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using CyvaTia.Security.Permissions;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations;

public sealed class OrganizationsClientService : IOrganizationsClientService
{
    /// <summary>
    /// Assigned only in the constructor; every request in this class goes through it.
    /// </summary>
    private readonly TELRATRONet.Base.Client.Interfaces.IConnectionService _connection;

    /// <summary>
    /// The connection is stored without a null check; a null connection only fails later, with a
    /// NullReferenceException at the first request.
    /// </summary>
    public OrganizationsClientService(TELRATRONet.Base.Client.Interfaces.IConnectionService connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// The request carries no fields; any scoping to the current user is left to the receiver.
    /// </summary>
    public Task<CommandResponse<List<OrganizationDto>>> GetMyOrganizationsAsync()
        => _connection.SendRequestAsync<CommandResponse<List<OrganizationDto>>>(new GetMyOrganizationsRequest());

    public Task<CommandResponse<OrganizationProfileDto>> GetProfileAsync(Guid organizationId)
        => _connection.SendRequestAsync<CommandResponse<OrganizationProfileDto>>(new GetOrganizationProfileRequest { OrganizationId = organizationId });

    /// <summary>
    /// The caller's action is sent unchanged, so every field it needs must already be filled in.
    /// </summary>
    public Task<CommandResponse<OrganizationProfileDto>> UpdateProfileAsync(UpdateOrganizationProfileAction request)
        => _connection.SendRequestAsync<CommandResponse<OrganizationProfileDto>>(request);

    public Task<CommandResponse<OrganizationAccessDto>> GetAccessAsync(Guid organizationId)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new GetOrganizationAccessRequest { OrganizationId = organizationId });

    public Task<CommandResponse<List<OrganizationPermissionGroupSummaryDto>>> GetPermissionGroupsAsync(Guid organizationId)
        => _connection.SendRequestAsync<CommandResponse<List<OrganizationPermissionGroupSummaryDto>>>(new GetOrganizationPermissionGroupsRequest { OrganizationId = organizationId });

    /// <summary>
    /// PermissionGroupId comes from the caller, so the client picks the id of the group being
    /// created, for example a fresh Guid, and can refer to it before the response arrives.
    /// </summary>
    public Task<CommandResponse<OrganizationAccessDto>> CreatePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, string name, string? description, long expectedRevision)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new CreateOrganizationPermissionGroupAction
        {
            OrganizationId = organizationId,
            PermissionGroupId = permissionGroupId,
            Name = name,
            Description = description,
            ExpectedRevision = expectedRevision
        });

    public Task<CommandResponse<OrganizationAccessDto>> UpdatePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, string name, string? description, long expectedRevision)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new UpdateOrganizationPermissionGroupAction
        {
            OrganizationId = organizationId,
            PermissionGroupId = permissionGroupId,
            Name = name,
            Description = description,
            ExpectedRevision = expectedRevision
        });

    /// <summary>
    /// Only the ids and the revision are sent, and the method still returns the access DTO rather
    /// than a bare response.
    /// </summary>
    public Task<CommandResponse<OrganizationAccessDto>> DeletePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, long expectedRevision)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new DeleteOrganizationPermissionGroupAction
        {
            OrganizationId = organizationId,
            PermissionGroupId = permissionGroupId,
            ExpectedRevision = expectedRevision
        });

    /// <summary>
    /// Selector and state go out exactly as given; nothing here checks that the selector is well
    /// formed.
    /// </summary>
    public Task<CommandResponse<OrganizationAccessDto>> SetPermissionGroupRuleAsync(Guid organizationId, Guid permissionGroupId, string selector, PermissionRuleState state, long expectedRevision)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new SetOrganizationPermissionGroupRuleAction
        {
            OrganizationId = organizationId,
            PermissionGroupId = permissionGroupId,
            Selector = selector,
            State = state,
            ExpectedRevision = expectedRevision
        });

    /// <summary>
    /// The same action type carries both assign and unassign, told apart only by IsAssigned.
    /// </summary>
    public Task<CommandResponse<OrganizationAccessDto>> SetMemberPermissionGroupAsync(Guid organizationId, Guid accountId, Guid permissionGroupId, bool isAssigned, long expectedRevision)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new SetOrganizationMemberPermissionGroupAction
        {
            OrganizationId = organizationId,
            AccountId = accountId,
            PermissionGroupId = permissionGroupId,
            IsAssigned = isAssigned,
            ExpectedRevision = expectedRevision
        });

    public Task<CommandResponse<OrganizationAccessDto>> SetMemberPermissionRuleAsync(Guid organizationId, Guid accountId, string selector, PermissionRuleState state, long expectedRevision)
        => _connection.SendRequestAsync<CommandResponse<OrganizationAccessDto>>(new SetOrganizationMemberPermissionRuleAction
        {
            OrganizationId = organizationId,
            AccountId = accountId,
            Selector = selector,
            State = state,
            ExpectedRevision = expectedRevision
        });

    /// <summary>
    /// Forwards null for both position title and work phone, so the result is the same as calling
    /// the longer overload with those nulls.
    /// </summary>
    public Task<CommandResponse> InviteMemberAsync(Guid organizationId, string email, IReadOnlyCollection<Guid> permissionGroupIds)
        => InviteMemberAsync(organizationId, email, null, null, permissionGroupIds);

    /// <summary>
    /// Distinct().ToList() removes repeated ids, so [A, B, A] is sent as two ids, A and B. If
    /// permissionGroupIds is null, Distinct throws ArgumentNullException before the method returns,
    /// because the method is not async, so the exception reaches the caller directly and not
    /// through the task.
    /// </summary>
    public Task<CommandResponse> InviteMemberAsync(Guid organizationId, string email, string? positionTitle, string? workPhone, IReadOnlyCollection<Guid> permissionGroupIds)
        => _connection.SendRequestAsync<CommandResponse>(new InviteOrganizationMemberAction
        {
            OrganizationId = organizationId,
            Email = email,
            PositionTitle = positionTitle,
            WorkPhone = workPhone,
            PermissionGroupIds = permissionGroupIds.Distinct().ToList()
        });

    public Task<CommandResponse<OrganizationMembersDto>> GetMembersAsync(Guid organizationId)
        => _connection.SendRequestAsync<CommandResponse<OrganizationMembersDto>>(new GetOrganizationMembersRequest { OrganizationId = organizationId });

    public Task<CommandResponse> UpdateMemberAsync(Guid organizationId, Guid accountId, string? positionTitle, string? workPhone)
        => _connection.SendRequestAsync<CommandResponse>(new UpdateOrganizationMemberAction
        {
            OrganizationId = organizationId,
            AccountId = accountId,
            PositionTitle = positionTitle,
            WorkPhone = workPhone
        });

    /// <summary>
    /// Unlike UpdateMemberAsync, no AccountId or position title is set; only the work phone is
    /// sent.
    /// </summary>
    public Task<CommandResponse> UpdateMyMemberAsync(Guid organizationId, string? workPhone)
        => _connection.SendRequestAsync<CommandResponse>(new UpdateMyOrganizationMemberAction
        {
            OrganizationId = organizationId,
            WorkPhone = workPhone
        });

    /// <summary>
    /// Sends only the two ids; the call does not return the updated member list.
    /// </summary>
    public Task<CommandResponse> RemoveMemberAsync(Guid organizationId, Guid accountId)
        => _connection.SendRequestAsync<CommandResponse>(new RemoveOrganizationMemberAction
        {
            OrganizationId = organizationId,
            AccountId = accountId
        });

    public Task<CommandResponse> LeaveOrganizationAsync(Guid organizationId)
        => _connection.SendRequestAsync<CommandResponse>(new LeaveOrganizationAction
        {
            OrganizationId = organizationId
        });

    /// <summary>
    /// The null-conditional keeps a null permissionGroupIds as null, while an empty collection
    /// becomes an empty list. Both values reach the server as different states, and non-null input
    /// is deduplicated just as it is for invites.
    /// </summary>
    public Task<CommandResponse> UpdateInviteAsync(Guid organizationId, Guid organizationInviteId, string? positionTitle, string? workPhone, IReadOnlyCollection<Guid>? permissionGroupIds)
        => _connection.SendRequestAsync<CommandResponse>(new UpdateOrganizationInviteAction
        {
            OrganizationId = organizationId,
            OrganizationInviteId = organizationInviteId,
            PositionTitle = positionTitle,
            WorkPhone = workPhone,
            PermissionGroupIds = permissionGroupIds?.Distinct().ToList()
        });

    public Task<CommandResponse> ResendInviteAsync(Guid organizationId, Guid organizationInviteId)
        => _connection.SendRequestAsync<CommandResponse>(new ResendOrganizationInviteAction
        {
            OrganizationId = organizationId,
            OrganizationInviteId = organizationInviteId
        });

    public Task<CommandResponse> RevokeInviteAsync(Guid organizationId, Guid organizationInviteId)
        => _connection.SendRequestAsync<CommandResponse>(new RevokeOrganizationInviteAction
        {
            OrganizationId = organizationId,
            OrganizationInviteId = organizationInviteId
        });

    /// <summary>
    /// The password and name confirmation are sent as given, possibly null.
    /// outgoingOwnerPermissionGroupIds has no null-conditional, so null throws
    /// ArgumentNullException synchronously, as in InviteMemberAsync.
    /// </summary>
    public Task<CommandResponse> TransferOwnershipAsync(Guid organizationId, Guid newOwnerAccountId, string? currentPassword, string? organizationNameConfirmation, bool leaveOrganization, IReadOnlyCollection<Guid> outgoingOwnerPermissionGroupIds)
        => _connection.SendRequestAsync<CommandResponse>(new TransferOrganizationOwnershipAction
        {
            OrganizationId = organizationId,
            NewOwnerAccountId = newOwnerAccountId,
            CurrentPassword = currentPassword,
            OrganizationNameConfirmation = organizationNameConfirmation,
            LeaveOrganization = leaveOrganization,
            OutgoingOwnerPermissionGroupIds = outgoingOwnerPermissionGroupIds.Distinct().ToList()
        });

    /// <summary>
    /// The request is forwarded as built by the caller, including whatever paging fields it
    /// carries.
    /// </summary>
    public Task<CommandResponse<OrganizationActivityPageDto>> GetActivityAsync(GetOrganizationActivityRequest request)
        => _connection.SendRequestAsync<CommandResponse<OrganizationActivityPageDto>>(request);

    /// <summary>
    /// Code and link redemption share RedeemOrganizationInviteAction; this path sets only Code and
    /// leaves Reference and Token at their defaults.
    /// </summary>
    public Task<CommandResponse<OrganizationDto>> RedeemInviteAsync(string code)
        => _connection.SendRequestAsync<CommandResponse<OrganizationDto>>(new RedeemOrganizationInviteAction { Code = code });

    /// <summary>
    /// Sets Reference and Token and leaves Code unset, so the receiver can tell the two redemption
    /// forms apart by which fields are present.
    /// </summary>
    public Task<CommandResponse<OrganizationDto>> RedeemInviteLinkAsync(string reference, string token)
        => _connection.SendRequestAsync<CommandResponse<OrganizationDto>>(new RedeemOrganizationInviteAction { Reference = reference, Token = token });

    /// <summary>
    /// The name is sent without trimming or validation here; the returned OrganizationDto describes
    /// the newly created organization.
    /// </summary>
    public Task<CommandResponse<OrganizationDto>> CreateOrganizationAsync(string organizationName)
        => _connection.SendRequestAsync<CommandResponse<OrganizationDto>>(new CreateOrganizationAction { OrganizationName = organizationName });
}
