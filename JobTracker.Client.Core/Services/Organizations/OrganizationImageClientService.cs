/*
 * Turns organisation image operations (identity image and document logo downloads, logo downloads
 * for job cards, quotes and invoices, uploads and resets) into query-string routes, then passes
 * them to one shared authenticated image client. Each public method first turns an empty
 * organisation ID into a failed result without calling the client. It then builds a route, awaits
 * the client and copies the client's success flag, bytes or version, and message into an
 * organisation result type. The three document logo downloads share one helper and differ only in
 * endpoint; the other operations build their routes from the image kind.
 */
using JobTracker.Client.Core.Models.Organizations;
using JobTracker.Client.Core.Services.Images;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations;

/// <summary>
/// Maps organisation image operations onto routes for the authenticated image client, turning its
/// results into organisation result types.
/// </summary>
internal sealed class OrganizationImageClientService : Interfaces.IOrganizationImageClientService
{
    /// <summary>
    /// Every request in this class goes through this client.
    /// </summary>
    private AuthenticatedImageClient _images;

    public OrganizationImageClientService(AuthenticatedImageClient images)
    {
        _images = images;
    }

    /// <summary>
    /// Gives a job card logo by calling the shared helper with the job card endpoint; the quote and
    /// invoice methods below differ only in that endpoint.
    /// </summary>
    public Task<OrganizationImageDownloadResult> DownloadJobCardLogoAsync(
        Guid organizationId,
        string version,
        CancellationToken cancellationToken = default)
        => DownloadDocumentLogoAsync("api/jobs/card-logo", organizationId, version, cancellationToken);

    public Task<OrganizationImageDownloadResult> DownloadQuoteLogoAsync(
        Guid organizationId,
        string version,
        CancellationToken cancellationToken = default)
        => DownloadDocumentLogoAsync("api/quotes/logo", organizationId, version, cancellationToken);

    public Task<OrganizationImageDownloadResult> DownloadInvoiceLogoAsync(
        Guid organizationId,
        string version,
        CancellationToken cancellationToken = default)
        => DownloadDocumentLogoAsync("api/invoices/logo", organizationId, version, cancellationToken);

    private async Task<OrganizationImageDownloadResult> DownloadDocumentLogoAsync(
        string endpoint,
        Guid organizationId,
        string version,
        CancellationToken cancellationToken)
    {
        // An empty organisation ID is reported as a failed result instead of making a request.
        if (organizationId == Guid.Empty)
        {
            return new(false, null, "The organisation is invalid.");
        }

        // The version is sent in the query so each new version gets a distinct URL, and it is
        // escaped because it is placed there as given.
        var route = $"{endpoint}?organizationId={organizationId:D}&v={Uri.EscapeDataString(version)}";
        // Unlike GetRoute, this route building does not skip a null version, because
        // Uri.EscapeDataString throws on null before any request is made. The version is passed to
        // the client both inside the route and as its own argument.
        var result = await _images.DownloadAsync(route, version, "document logo", cancellationToken).ConfigureAwait(false);
        return new(result.Success, result.Bytes, result.Message);
    }

    /// <summary>
    /// The route depends on kind and thumbnail. For example, Identity without a thumbnail and
    /// version "3" gives api/organizations/logo?organizationId=...&amp;v=3.
    /// </summary>
    public async Task<OrganizationImageDownloadResult> DownloadAsync(
        Guid organizationId,
        string version,
        bool thumbnail,
        OrganizationImageKind kind = OrganizationImageKind.Identity,
        CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty)
        {
            return new(false, null, "The organisation is invalid.");
        }

        // An unrecognised kind throws ArgumentOutOfRangeException from Route here rather than
        // returning a failed result.
        var route = GetRoute(organizationId, thumbnail, version, kind);
        var result = await _images.DownloadAsync(route, version, "organisation image", cancellationToken).ConfigureAwait(false);
        return new(result.Success, result.Bytes, result.Message);
    }

    public async Task<OrganizationImageClientResult> UploadAsync(
        Guid organizationId,
        OrganizationImageUpload upload,
        OrganizationImageKind kind = OrganizationImageKind.Identity,
        CancellationToken cancellationToken = default)
    {
        // The null check runs before the ID check, so a null upload with an empty ID throws
        // instead of returning a failed result.
        ArgumentNullException.ThrowIfNull(upload);
        if (organizationId == Guid.Empty)
        {
            return new(false, "The organisation is invalid.", null);
        }

        // Uploads target the main image route, never the thumbnail, and send no version. The
        // success message follows the kind, so DocumentLogo gives "Document logo updated.".
        var result = await _images.UploadAsync(
            GetRoute(organizationId, false, null, kind),
            new ImageUploadData(upload.Bytes, upload.MediaType, upload.FocalX, upload.FocalY, upload.CropZoom),
            "organisation image",
            kind == OrganizationImageKind.DocumentLogo ? "Document logo updated." : "Organisation image updated.",
            cancellationToken).ConfigureAwait(false);
        return new(result.Success, result.Message, result.Version);
    }

    public async Task<OrganizationImageClientResult> ResetAsync(
        Guid organizationId,
        OrganizationImageKind kind = OrganizationImageKind.Identity,
        CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty)
        {
            return new(false, "The organisation is invalid.", null);
        }

        var result = await _images.ResetAsync(
            GetRoute(organizationId, false, null, kind), "organisation image",
            kind == OrganizationImageKind.DocumentLogo ? "Document logo removed." : "Organisation image removed.",
            cancellationToken).ConfigureAwait(false);
        // The version comes from the client's reset result, not from this method.
        return new(result.Success, result.Message, result.Version);
    }

    private static string GetRoute(Guid organizationId, bool thumbnail, string? version, OrganizationImageKind kind)
    {
        // For DocumentLogo with a thumbnail this gives api/organizations/document-logo/thumbnail,
        // followed by the organisation query.
        var route = $"api/organizations/{Route(kind)}{(thumbnail ? "/thumbnail" : string.Empty)}";
        route += $"?organizationId={organizationId:D}";
        // A null or blank version leaves out the v parameter entirely.
        if (!string.IsNullOrWhiteSpace(version)) route += "&v=" + Uri.EscapeDataString(version);
        return route;
    }

    /// <summary>
    /// Maps each kind to its route segment; any other value throws.
    /// </summary>
    private static string Route(OrganizationImageKind kind) => kind switch
    {
        OrganizationImageKind.Identity => "logo",
        OrganizationImageKind.DocumentLogo => "document-logo",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
