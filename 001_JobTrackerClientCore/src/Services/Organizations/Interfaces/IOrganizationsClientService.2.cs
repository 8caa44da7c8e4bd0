using CyvaTia.Security.Permissions;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.DTOs.Organizations;
using D4RKNet.Base.Shared.Commands.Responses;

namespace JobTracker.Client.Core.Services.Organizations.Interfaces;

/// <summary>
/// Organisation membership, invites, permission groups and ownership, each call returning a
/// CommandResponse rather than throwing on a refused command.
/// </summary>
public interface IOrganizationsClientService
{
    Task<CommandResponse<List<OrganizationDto>>> GetMyOrganizationsAsync();
    Task<CommandResponse<OrganizationProfileDto>> GetProfileAsync(Guid organizationId);
    Task<CommandResponse<OrganizationProfileDto>> UpdateProfileAsync(UpdateOrganizationProfileAction request);
    Task<CommandResponse<OrganizationAccessDto>> GetAccessAsync(Guid organizationId);
    Task<CommandResponse<List<OrganizationPermissionGroupSummaryDto>>> GetPermissionGroupsAsync(Guid organizationId);
    /// <summary>
    /// Access edits carry expectedRevision for optimistic concurrency and return the refreshed
    /// access state, so the caller can replace its copy and pass the new revision next time.
    /// </summary>
    Task<CommandResponse<OrganizationAccessDto>> CreatePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, string name, string? description, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> UpdatePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, string name, string? description, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> DeletePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> SetPermissionGroupRuleAsync(Guid organizationId, Guid permissionGroupId, string selector, PermissionRuleState state, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> SetMemberPermissionGroupAsync(Guid organizationId, Guid accountId, Guid permissionGroupId, bool isAssigned, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> SetMemberPermissionRuleAsync(Guid organizationId, Guid accountId, string selector, PermissionRuleState state, long expectedRevision);
    /// <summary>
    /// Shorter overload of the invite call, without a position title or work phone.
    /// </summary>
    Task<CommandResponse> InviteMemberAsync(Guid organizationId, string email, System.Collections.Generic.IReadOnlyCollection<Guid> permissionGroupIds);
    Task<CommandResponse> InviteMemberAsync(Guid organizationId, string email, string? positionTitle, string? workPhone, System.Collections.Generic.IReadOnlyCollection<Guid> permissionGroupIds);
    Task<CommandResponse<OrganizationMembersDto>> GetMembersAsync(Guid organizationId);
    Task<CommandResponse> UpdateMemberAsync(Guid organizationId, Guid accountId, string? positionTitle, string? workPhone);
    Task<CommandResponse> UpdateMyMemberAsync(Guid organizationId, string? workPhone);
    Task<CommandResponse> RemoveMemberAsync(Guid organizationId, Guid accountId);
    Task<CommandResponse> LeaveOrganizationAsync(Guid organizationId);
    Task<CommandResponse> UpdateInviteAsync(Guid organizationId, Guid organizationInviteId, string? positionTitle, string? workPhone, System.Collections.Generic.IReadOnlyCollection<Guid> permissionGroupIds);
    Task<CommandResponse> ResendInviteAsync(Guid organizationId, Guid organizationInviteId);
    Task<CommandResponse> RevokeInviteAsync(Guid organizationId, Guid organizationInviteId);
    /// <summary>
    /// Takes the current password and the organisation name typed back as confirmation;
    /// outgoingOwnerPermissionGroupIds lists the groups the previous owner keeps when staying on.
    /// </summary>
    Task<CommandResponse> TransferOwnershipAsync(
        Guid organizationId,
        Guid newOwnerAccountId,
        string currentPassword,
        string organizationNameConfirmation,
        bool leaveOrganization,
        IReadOnlyCollection<Guid> outgoingOwnerPermissionGroupIds);
    Task<CommandResponse<OrganizationActivityPageDto>> GetActivityAsync(GetOrganizationActivityRequest request);
    /// <summary>
    /// Both redeem paths return the joined organisation, so the caller can add it to its list
    /// without reloading.
    /// </summary>
    Task<CommandResponse<OrganizationDto>> RedeemInviteAsync(string code);
    Task<CommandResponse<OrganizationDto>> RedeemInviteLinkAsync(string reference, string token);
    Task<CommandResponse<OrganizationDto>> CreateOrganizationAsync(string organizationName);
}
