/*
 * Sends one authenticated HTTP request with a bearer token and reads the body into a size-capped
 * byte array. Most failures come back as a BinaryTransferResult instead of being thrown. Each call
 * first takes a linked cancellation source from ConnectionAccessState. That refuses writes while
 * the state is read-only and cancels the transfer when the connection is invalidated. A 401 on the
 * first attempt is retried once with a new token request. Transport failures and unconfirmed
 * cancellations put the shared state into recovery, but only if its generation is unchanged since
 * the call began.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using TELRATRONet.Base.Client.Interfaces;
using JobTracker.Client.Core.Services.Abstractions;

namespace JobTracker.Client.Core.Services.Networking;

internal sealed class AuthenticatedBinaryClient : IDisposable
{
    private readonly IAccessTokenProvider _tokens;
    private readonly IServerEndpointService _endpoints;
    private readonly ConnectionAccessState _access;
    private readonly HttpClient _http;

    public AuthenticatedBinaryClient(IAccessTokenProvider tokens,
                                     IServerEndpointService endpoints,
                                     ConnectionAccessState access)
    {
        _tokens = tokens;
        _endpoints = endpoints;
        _access = access;
        // Browser builds use a default client. Elsewhere the handler turns proxy use off, so
        // requests go straight to the server.
        _http = OperatingSystem.IsBrowser()
            ? new HttpClient()
            : new HttpClient(new HttpClientHandler { UseProxy = false, Proxy = null });
    }

    public async Task<BinaryTransferResult> SendAsync(
        HttpMethod method,
        string route,
        string subject,
        int maximumResponseBytes,
        byte[]? content = null,
        string? mediaType = null,
        IReadOnlyDictionary<string,string>? headers = null,
        CancellationToken ct = default)
    {
        // Used when the response is larger than the allowed limit, either by its declared length
        // or by the bytes actually read.
        BinaryTransferResult Invalid() => new(false, null, "The server returned an invalid " + subject + " response.");

        // Captured before any await. The failure handlers below trigger recovery only if no other
        // invalidation has happened since, so a failure left over from an earlier connection
        // cannot push a newer one back into read-only.
        var generation = _access.Generation;
        try
        {
            // Any method other than GET or HEAD counts as a write. For example, POST makes
            // BeginRequest throw while the session is not ready.
            bool writes = method != HttpMethod.Get && method != HttpMethod.Head;
            using var request = _access.BeginRequest(writes, ct);
            // One two-minute cap covers both attempts and the body read. When it fires, the
            // OperationCanceledException is not from ct, so it reaches the recovery branch.
            request.CancelAfter(TimeSpan.FromMinutes(2));
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // On the retry, attempt is 1, so the first argument is true.
                var token = await _tokens.GetAccessTokenAsync(attempt > 0, request.Token).ConfigureAwait(false);
                request.Token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(token)) return new(false, null, "Sign in required.");
                // Ensures a trailing slash so a relative route is appended to the base path. For
                // example, a base ending in /api plus files/1 resolves to /api/files/1 instead of
                // replacing the api segment.
                var endpoint = new Uri(_endpoints.BaseUrl.TrimEnd('/') + "/");
                using var message = new HttpRequestMessage(method, new Uri(endpoint, route));
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (content is not null)
                {
                    message.Content = new ByteArrayContent(content);
                    // A null or unparsable media type leaves the content without a Content-Type
                    // header.
                    if (MediaTypeHeaderValue.TryParse(mediaType, out var parsed)) message.Content.Headers.ContentType = parsed;
                }
                if (headers is not null) foreach (var item in headers) message.Headers.TryAddWithoutValidation(item.Key, item.Value);
                using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, request.Token).ConfigureAwait(false);
                // The continue ends the iteration, which disposes this response and message before
                // the second attempt builds new ones.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0) continue;
                // Error bodies become message text, so they are capped at 64 KiB whatever the
                // caller allows for success.
                int limit = response.IsSuccessStatusCode ? maximumResponseBytes : 64 * 1024;
                // ResponseHeadersRead makes this declared-length check possible before any body is
                // read. A missing length compares false and falls through to the streamed check.
                if (response.Content.Headers.ContentLength > limit) return Invalid();
                await using var source = await response.Content.ReadAsStreamAsync(request.Token).ConfigureAwait(false);
                using var output = new MemoryStream();
                var buffer = new byte[81920]; int read;
                while ((read = await source.ReadAsync(buffer, request.Token).ConfigureAwait(false)) > 0)
                {
                    // Checked before writing, so the buffer never exceeds the limit. With a limit
                    // of 100, 90 bytes held and 20 read, this returns Invalid.
                    if (output.Length + read > limit) return Invalid();
                    output.Write(buffer, 0, read);
                }
                var bytes = output.ToArray();
                // A failed response's body is decoded as UTF-8 and shown as the message. An empty
                // body gets the generic text instead.
                return response.IsSuccessStatusCode
                    ? new(true, bytes)
                    : new(false, null, bytes.Length == 0 ? "The " + subject + " request could not be completed." : System.Text.Encoding.UTF8.GetString(bytes).Trim());
            }
            return new(false, null, "Sign in required.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (InvalidOperationException) when (_access.IsReadOnly)
        {
            // The filter matches only during an active session. With no session, BeginRequest's
            // exception propagates to the caller.
            return new(false, null, "Reconnect before making changes. Nothing has been queued.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation not requested by the caller means a timeout or an invalidated
            // connection. Whether the server applied the request is then unknown.
            if (generation == _access.Generation && _access.HasSession) _access.RequireRecovery();
            return new(false, null, "The " + subject + " request could not be confirmed. Reconnect to check the current record.");
        }
        catch (HttpRequestException)
        {
            // Enters recovery under the same generation and session check as cancellation.
            if (generation == _access.Generation && _access.HasSession) _access.RequireRecovery();
            return new(false, null, "The server could not be reached.");
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Bytes is set only on success. On failure, Message carries the text to show.
/// </summary>
internal sealed record BinaryTransferResult(bool Success, byte[]? Bytes = null, string Message = "");
