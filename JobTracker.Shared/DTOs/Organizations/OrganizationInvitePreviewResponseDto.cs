/*
 * Invitation preview holding the organization name, a masked email string and the expiry time.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationInvitePreviewResponseDto
{
    public string OrganizationName { get; init; } = string.Empty;
    public string MaskedEmail { get; init; } = string.Empty;
    public DateTime ExpiresUtc { get; init; }
}
