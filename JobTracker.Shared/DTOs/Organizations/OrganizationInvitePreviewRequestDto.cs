/*
 * Request carrying the code, reference and token used to preview an organization invitation, all
 * empty by default.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationInvitePreviewRequestDto
{
    public string Code { get; init; } = string.Empty;

    public string Reference { get; init; } = string.Empty;

    public string Token { get; init; } = string.Empty;
}
