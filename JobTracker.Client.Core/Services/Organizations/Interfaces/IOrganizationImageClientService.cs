/*
 * Declares the client contract for organisation images: downloading by organisation id and version
 * string, uploading, and resetting. The image kind defaults to DocumentLogo. Downloads return
 * OrganizationImageDownloadResult, while uploads and resets return OrganizationImageClientResult.
 */
using JobTracker.Client.Core.Models.Organizations;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations.Interfaces;

/// <summary>
/// Client-side organization image service (logo and job card client addons)
/// </summary>
public interface IOrganizationImageClientService
{
	/// <summary>
	/// Unlike the general DownloadAsync, the quote, invoice and job-card logo downloads take no
	/// thumbnail flag or image kind.
	/// </summary>
	Task<OrganizationImageDownloadResult> DownloadQuoteLogoAsync(Guid organizationId, string version, CancellationToken cancellationToken = default);
	Task<OrganizationImageDownloadResult> DownloadInvoiceLogoAsync(Guid organizationId, string version, CancellationToken cancellationToken = default);
	Task<OrganizationImageDownloadResult> DownloadJobCardLogoAsync(Guid organizationId, string version, CancellationToken cancellationToken = default);

	/// <summary>
	/// The thumbnail flag must be supplied; only kind and the cancellation token have defaults.
	/// </summary>
	Task<OrganizationImageDownloadResult> DownloadAsync(Guid organizationId, string version, bool thumbnail,
		OrganizationImageKind kind = OrganizationImageKind.DocumentLogo, CancellationToken cancellationToken = default);

	Task<OrganizationImageClientResult> UploadAsync(Guid organizationId, OrganizationImageUpload upload,
		OrganizationImageKind kind = OrganizationImageKind.DocumentLogo, CancellationToken cancellationToken = default);

	Task<OrganizationImageClientResult> ResetAsync(Guid organizationId,
		OrganizationImageKind kind = OrganizationImageKind.DocumentLogo, CancellationToken cancellationToken = default);
}
