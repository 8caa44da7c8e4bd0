/*
 * Defines the client-side contract for organization operations, plus a small result record for
 * previewing an invite. Each interface method is asynchronous and returns a CommandResponse or
 * CommandResponse<T> wrapper. Calls that change permission groups or rules take an
 * expectedRevision and return the resulting OrganizationAccessDto. Invite, membership and
 * ownership calls return a plain CommandResponse. OrganizationInvitePreviewOutcome is built only
 * through its two factory methods, so Success and ErrorMessage always agree with each other.
 */
using CyvaTia.Security.Permissions;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations.Interfaces;

/// <summary>
/// Positional record, so two outcomes with the same field values compare equal; read Success first,
/// because the other fields are only meaningful for the branch that produced it.
/// </summary>
public sealed record OrganizationInvitePreviewOutcome(
    bool Success,
    string OrganizationName,
    string MaskedEmail,
    DateTime ExpiresUtc,
    string ErrorMessage)
{
    /// <summary>
    /// The success case: ErrorMessage is set to string.Empty, so a found preview never carries
    /// error text.
    /// </summary>
    public static OrganizationInvitePreviewOutcome Found(
        string organizationName,
        string maskedEmail,
        DateTime expiresUtc)
        => new(true, organizationName, maskedEmail, expiresUtc, string.Empty);

    /// <summary>
    /// Name, masked email and ExpiresUtc are blanked: the strings become empty and ExpiresUtc
    /// becomes default(DateTime), which is DateTime.MinValue, so a caller that skips the Success
    /// check would see a date in year 1.
    /// </summary>
    public static OrganizationInvitePreviewOutcome NotFound(string errorMessage)
        => new(false, string.Empty, string.Empty, default, errorMessage);
}

public interface IOrganizationsClientService
{
    Task<CommandResponse<List<OrganizationDto>>> GetMyOrganizationsAsync();
    Task<CommandResponse<OrganizationProfileDto>> GetProfileAsync(Guid organizationId);
    Task<CommandResponse<OrganizationProfileDto>> UpdateProfileAsync(JobTracker.Shared.Commands.Requests.Organizations.UpdateOrganizationProfileAction request);
    Task<CommandResponse<OrganizationAccessDto>> GetAccessAsync(Guid organizationId);
    Task<CommandResponse<List<OrganizationPermissionGroupSummaryDto>>> GetPermissionGroupsAsync(Guid organizationId);
    /// <summary>
    /// The caller supplies permissionGroupId for the new group; the create, update and delete calls
    /// share the same revision and return shape.
    /// </summary>
    Task<CommandResponse<OrganizationAccessDto>> CreatePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, string name, string? description, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> UpdatePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, string name, string? description, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> DeletePermissionGroupAsync(Guid organizationId, Guid permissionGroupId, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> SetPermissionGroupRuleAsync(Guid organizationId, Guid permissionGroupId, string selector, PermissionRuleState state, long expectedRevision);
    /// <summary>
    /// One call covers both directions: isAssigned true assigns the group to the member and false
    /// removes it.
    /// </summary>
    Task<CommandResponse<OrganizationAccessDto>> SetMemberPermissionGroupAsync(Guid organizationId, Guid accountId, Guid permissionGroupId, bool isAssigned, long expectedRevision);
    Task<CommandResponse<OrganizationAccessDto>> SetMemberPermissionRuleAsync(Guid organizationId, Guid accountId, string selector, PermissionRuleState state, long expectedRevision);
    /// <summary>
    /// Shorter overload for invites that have no position title or work phone.
    /// </summary>
    Task<CommandResponse> InviteMemberAsync(Guid organizationId, string email, IReadOnlyCollection<Guid> permissionGroupIds);
    Task<CommandResponse> InviteMemberAsync(Guid organizationId, string email, string? positionTitle, string? workPhone, IReadOnlyCollection<Guid> permissionGroupIds);
    Task<CommandResponse<OrganizationMembersDto>> GetMembersAsync(Guid organizationId);
    Task<CommandResponse> UpdateMemberAsync(Guid organizationId, Guid accountId, string? positionTitle, string? workPhone);
    Task<CommandResponse> UpdateMyMemberAsync(Guid organizationId, string? workPhone);
    Task<CommandResponse> RemoveMemberAsync(Guid organizationId, Guid accountId);
    Task<CommandResponse> LeaveOrganizationAsync(Guid organizationId);
    /// <summary>
    /// Unlike the invite calls, permissionGroupIds is nullable here, so callers can send null as a
    /// value distinct from an empty collection.
    /// </summary>
    Task<CommandResponse> UpdateInviteAsync(Guid organizationId, Guid organizationInviteId, string? positionTitle, string? workPhone, IReadOnlyCollection<Guid>? permissionGroupIds);
    Task<CommandResponse> ResendInviteAsync(Guid organizationId, Guid organizationInviteId);
    Task<CommandResponse> RevokeInviteAsync(Guid organizationId, Guid organizationInviteId);
    Task<CommandResponse> TransferOwnershipAsync(Guid organizationId, Guid newOwnerAccountId, string? currentPassword, string? organizationNameConfirmation, bool leaveOrganization, IReadOnlyCollection<Guid> outgoingOwnerPermissionGroupIds);
    Task<CommandResponse<OrganizationActivityPageDto>> GetActivityAsync(JobTracker.Shared.Commands.Requests.Organizations.GetOrganizationActivityRequest request);
    /// <summary>
    /// Invites can be redeemed with a single code, or with a reference and token pair taken from a
    /// link.
    /// </summary>
    Task<CommandResponse<OrganizationDto>> RedeemInviteAsync(string code);
    Task<CommandResponse<OrganizationDto>> RedeemInviteLinkAsync(string reference, string token);
    Task<CommandResponse<OrganizationDto>> CreateOrganizationAsync(string organizationName);
}
