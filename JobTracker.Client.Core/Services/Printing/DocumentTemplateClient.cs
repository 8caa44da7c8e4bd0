/*
 * Reads, downloads, uploads or deletes one organization's document template over an authenticated
 * binary transfer. A subclass supplies the settings route, the print route and a validation
 * function, as the quote template client does. Get and save pass a limit of 64 * 1024 (65,536) and
 * send the reply through State, which parses it into a DocumentTemplateDto. Download uses the
 * template format's maximum size instead and returns the raw bytes.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Printing.Interfaces;
using JobTracker.Shared.DTOs.Printing;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Core.Services.Printing;

/// <summary>
/// Loads, downloads, and saves one organization's custom printed-document template.
/// </summary>
internal class DocumentTemplateClient(
    AuthenticatedBinaryClient files,
    string settingsRoute,
    string printRoute,
    Func<byte[], string?> validate) : IDocumentTemplateClient
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching when reading the template
    /// details.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private string Route(Guid organizationId) => $"{settingsRoute}?organizationId={organizationId:D}";
    public async Task<DocumentTemplateDto> GetAsync(Guid organizationId, CancellationToken ct = default)
        => State(await files.SendAsync(HttpMethod.Get, Route(organizationId), "template", 64 * 1024, ct: ct).ConfigureAwait(false));
    public async Task<byte[]> DownloadAsync(Guid organizationId, string version, bool forPrinting, CancellationToken ct = default)
    {
        // Printing uses its own route, while the settings download adds /file to the settings
        // route. The escaped version goes in the v parameter.
        string route = forPrinting ? printRoute : settingsRoute + "/file";
        var result = await files.SendAsync(HttpMethod.Get, $"{route}?organizationId={organizationId:D}&v={Uri.EscapeDataString(version)}",
            "template", SpreadsheetTemplateFormat.MaximumBytes, ct: ct).ConfigureAwait(false);
        // An empty body also counts as a failure, so callers never get a zero-length array.
        if (!result.Success || result.Bytes is not { Length: > 0 }) throw new InvalidOperationException(result.Message);
        return result.Bytes;
    }
    public async Task<DocumentTemplateDto> SaveAsync(Guid organizationId, string expectedVersion, string fileName, byte[]? bytes, CancellationToken ct = default)
    {
        // Only uploads are validated, and a non-null message stops the call before any request.
        // Null bytes switch the request to DELETE. Null version or name values are sent as empty
        // parameters.
        if (bytes is not null && validate(bytes) is { } message) throw new InvalidOperationException(message);
        var route = $"{Route(organizationId)}&expectedVersion={Uri.EscapeDataString(expectedVersion ?? string.Empty)}&fileName={Uri.EscapeDataString(fileName ?? string.Empty)}";
        return State(await files.SendAsync(bytes is null ? HttpMethod.Delete : HttpMethod.Post, route,
            "template", 64 * 1024, content: bytes,
            mediaType: SpreadsheetTemplateFormat.MediaType, ct: ct).ConfigureAwait(false));
    }
    /// <summary>
    /// A failed transfer rethrows the transfer's own message. A body that is not valid JSON, or
    /// that deserializes to null, is reported with one fixed message.
    /// </summary>
    private static DocumentTemplateDto State(Networking.BinaryTransferResult result)
    {
        if (!result.Success) throw new InvalidOperationException(result.Message);
        try { return JsonSerializer.Deserialize<DocumentTemplateDto>(result.Bytes, Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new InvalidOperationException("The server returned invalid template details."); }
    }
}
