using System.Globalization;
using System.Linq;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// Presents one organisation invitation in a responsive phone/tablet list.
/// </summary>
public sealed class OrganizationInviteListItemViewModel
{
    /// <summary>
    /// The row reads straight from the DTO, so a new DTO needs a new row.
    /// </summary>
    private readonly OrganizationInviteDto invite;

    /// <summary>
    /// Creates a row view-model from an invitation DTO.
    /// </summary>
    public OrganizationInviteListItemViewModel(OrganizationInviteDto invitation) => invite = invitation;

    /// <summary>
    /// Gets the invitation identity.
    /// </summary>
    public Guid OrganizationInviteId => invite.OrganizationInviteId;

    /// <summary>
    /// Gets the invited email address.
    /// </summary>
    public string Email => invite.Email;

    /// <summary>
    /// Gets the invited work position title.
    /// </summary>
    public string PositionTitle => invite.PositionTitle ?? string.Empty;

    /// <summary>
    /// Gets the invited work phone number.
    /// </summary>
    public string WorkPhone => invite.WorkPhone ?? string.Empty;

    /// <summary>
    /// Gets the delivery status.
    /// </summary>
    public OrganizationInviteStatus Status => invite.Status;

    /// <summary>
    /// Gets the display name of the member who sent the invite.
    /// </summary>
    public string CreatedByDisplayName => invite.CreatedByDisplayName;

    /// <summary>
    /// Gets when the invitation was created.
    /// </summary>
    public DateTime CreatedUtc => invite.CreatedUtc;

    /// <summary>
    /// Gets when the invitation expires.
    /// </summary>
    public DateTime ExpiresUtc => invite.ExpiresUtc;

    /// <summary>
    /// Gets the permission groups selected for the invitation.
    /// </summary>
    public IReadOnlyList<OrganizationPermissionGroupSummaryDto> PermissionGroups => invite.PermissionGroups;

    /// <summary>
    /// Gets the initials used by the row avatar.
    /// </summary>
    public string Initials => Email.Length > 0 ? Email[..1].ToUpper(CultureInfo.CurrentCulture) : "?";

    /// <summary>
    /// Gets human-readable invitation status.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        OrganizationInviteStatus.Delivered => "Delivered",
        OrganizationInviteStatus.DeliveryFailed => "Delivery failed",
        OrganizationInviteStatus.Expired => "Expired",
        _ => "Sending"
    };

    /// <summary>
    /// Gets the invitation expiry date for display.
    /// </summary>
    public string ExpiresDisplay => Status == OrganizationInviteStatus.Expired
        ? $"Expired {ExpiresUtc.ToLocalTime():d MMM yyyy}"
        : $"Expires {ExpiresUtc.ToLocalTime():d MMM yyyy}";

    /// <summary>
    /// Gets a comma-separated list of selected permission groups.
    /// </summary>
    public string PermissionGroupsDisplay => PermissionGroups.Count > 0
        ? string.Join(", ", PermissionGroups.Select(group => group.Name))
        : "No permission groups";

    /// <summary>
    /// Gets a display-safe invited position title.
    /// </summary>
    public string PositionTitleDisplay =>
        !string.IsNullOrWhiteSpace(PositionTitle) ? PositionTitle : "Not provided";

    /// <summary>
    /// Gets a display-safe invited work phone number.
    /// </summary>
    public string WorkPhoneDisplay => !string.IsNullOrWhiteSpace(WorkPhone) ? WorkPhone : "Not provided";
}
