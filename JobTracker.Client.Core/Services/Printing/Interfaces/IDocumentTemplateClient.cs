/*
 * Declares cancellable async calls that fetch, download and save an organization's document
 * template, each keyed by the organization id.
 */
using JobTracker.Shared.DTOs.Printing;

namespace JobTracker.Client.Core.Services.Printing.Interfaces;

public interface IDocumentTemplateClient
{
    Task<DocumentTemplateDto> GetAsync(Guid organizationId, CancellationToken ct = default);
    Task<byte[]> DownloadAsync(Guid organizationId, string version, bool forPrinting, CancellationToken ct = default);
    /// <summary>
    /// Sends the new file name and bytes along with an expected version, and gets back the template
    /// record.
    /// </summary>
    Task<DocumentTemplateDto> SaveAsync(Guid organizationId, string expectedVersion, string fileName, byte[] bytes, CancellationToken ct = default);
}
