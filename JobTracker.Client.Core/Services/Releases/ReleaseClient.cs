/*
 * Fetches the published desktop release catalogue from the configured server and downloads one
 * platform installer, checking each as it arrives. Both requests stream the body through
 * CopyBoundedAsync, which enforces a byte ceiling and hands each chunk to an optional callback.
 * GetAsync buffers the catalogue in memory and validates every entry. DownloadAsync writes
 * straight to the caller's stream while hashing each chunk with SHA-256. Platform, fixed at
 * construction, selects the package and URL from a release.
 */
using JobTracker.Client.Core.Logging;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Validation;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Diagnostics;
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Core.Services.Releases;

public sealed class ReleaseClient : IDisposable
{
    public string Platform { get; }
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IServerEndpointService _endpoints;
    private readonly SupportLog _log;
    private readonly HttpClient _http;

    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode and throws; with
    /// no decompression, the counted and hashed bytes are exactly those sent.
    /// </summary>
    public ReleaseClient(IServerEndpointService endpoints, SupportLog log, string platform = "win-x64")
        : this(endpoints, log,
            new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None },
            platform) { }

    public ReleaseClient(
        IServerEndpointService endpoints,
        SupportLog log,
        HttpMessageHandler handler,
        string platform = "win-x64")
    {
        if (!ReleasePlatforms.All.Contains(platform))
        {
            throw new ArgumentException("Unsupported release platform.", nameof(platform));
        }

        Platform = platform;
        _endpoints = endpoints;
        _log = log;
        // The HttpClient disposes the handler it is given when it is disposed, so a handler passed
        // in belongs to this instance.
        _http = new HttpClient(
            handler)
        { Timeout = TimeSpan.FromMinutes(15) };
    }

    public async Task<ReleaseCatalogueDto> GetAsync(CancellationToken ct = default)
    {
        _log.Update("Checking");
        var endpoint = new Uri(_endpoints.BaseUrl);
        if (endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Updates require an HTTPS server connection.");
        }

        using var response = await _http
            .GetAsync(new Uri(endpoint, "api/releases/desktop/"), HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var bytes = new MemoryStream();
        // The 16 MiB ceiling is checked against Content-Length and again while streaming, so a
        // larger body throws before deserialization.
        await CopyBoundedAsync(response, bytes, 16 * 1024 * 1024, null, ct)
            .ConfigureAwait(false);

        // Deserialize only the complete response that was accepted above.
        var catalogue = JsonSerializer.Deserialize<ReleaseCatalogueDto>(bytes.ToArray(), Json)
            ?? throw new InvalidDataException("Invalid release catalogue.");

        // BaseUrl is read a second time and must still equal the absolute form of the URI the
        // request used. Up to 100 releases are allowed, each published, with a valid bundle, a
        // title of at most 120 characters and notes within the limit. The download base may be
        // absent but must be valid if present; one bad entry rejects the whole catalogue.
        if (_endpoints.BaseUrl != endpoint.AbsoluteUri
            || catalogue.Releases is null
            || catalogue.Releases.Count > 100
            || catalogue.Releases.Any(release => release is null
                || !release.IsPublished || !ReleaseRules.IsValid(release.Bundle)
                || release.Title is null || release.Title.Length > 120
                || release.Notes is null || release.Notes.Length > ReleaseRules.MaximumNotesLength
                || (release.DownloadBaseUrl is not null
                    && !ReleaseRules.IsDownloadBase(release.DownloadBaseUrl))))
        {
            throw new InvalidDataException("Invalid release catalogue.");
        }

        _log.Update("Checked");
        return catalogue;
    }

    public async Task DownloadAsync(
        AppReleaseDto release,
        Stream destination,
        IProgress<double> progress,
        CancellationToken ct)
    {
        // Unlike the catalogue check, a valid download base URL is required here.
        if (!release.IsPublished || !ReleaseRules.IsValid(release.Bundle)
            || !ReleaseRules.IsDownloadBase(release.DownloadBaseUrl))
        {
            throw new InvalidDataException("Invalid desktop release details.");
        }

        var package = release.Bundle.PackageFor(Platform);
        var url = release.DownloadUrlFor(Platform);
        if (!ReleaseRules.IsDownloadUrl(url, package))
        {
            throw new InvalidDataException("Invalid installer details.");
        }

        _log.Update("Downloading");
        using var response = await _http
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared length that differs fails before any byte is written; with no Content-Length,
        // size rests on the bounded copy and the final check.
        if (response.Content.Headers.ContentLength is { } length && length != package.Size)
        {
            throw new InvalidDataException("Installer size did not match.");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var written = await CopyBoundedAsync(
            response,
            destination,
            package.Size,
            (data, count) =>
            {
                hash.AppendData(data.Span);
                // Progress is a percentage of the expected size, e.g. 8 MiB received of a 32 MiB
                // package reports 25.
                progress?.Report(100.0 * count / package.Size);
            },
            ct).ConfigureAwait(false);
        // Bytes are already in destination when this runs, so after a throw it holds unverified
        // data. The hash is compared as lowercase hex by ordinal equality, so package.Sha256 must
        // be lowercase to match.
        if (written != package.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != package.Sha256)
        {
            throw new InvalidDataException("Installer verification failed.");
        }

        _log.Update("Verified");
    }

    private static async Task<long> CopyBoundedAsync(
        HttpResponseMessage response,
        Stream output,
        long maximum,
        Action<ReadOnlyMemory<byte>, long>? received,
        CancellationToken ct)
    {
        // A null Content-Length makes this lifted comparison false, leaving the limit to the loop
        // below.
        if (response.Content.Headers.ContentLength > maximum)
        {
            throw new InvalidDataException("Download is too large.");
        }

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            total += count;
            // The limit is tested before writing, so the chunk that crosses it is never written.
            // With a maximum of 100 and two 64-byte reads, 64 bytes are written and the second
            // read throws at a total of 128.
            if (total > maximum)
            {
                throw new InvalidDataException("Download is too large.");
            }

            await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
            // The callback gets the slice just written and the running total including it.
            received?.Invoke(buffer.AsMemory(0, count), total);
        }

        return total;
    }

    public void Dispose() => _http.Dispose();
}
