namespace JobTracker.Client.Core.Services.Organizations.Interfaces;

/// <summary>
/// Client-side, non-authoritative preview of an invite code's referenced organisation
/// </summary>
public interface IOrganizationInvitePreviewService
{
	/// <summary>
	/// Asks the server to parse <paramref name="code"/> (by tenancy authority) and, for
	/// join codes, preview the referenced organisation
	/// </summary>
	Task<OrganizationInvitePreviewOutcome> PreviewCodeAsync(string code);
}
