/*
 * Wraps one replaceable HttpClient behind a lock. Each request first snapshots the current client
 * under the lock, then sends outside it, so a slow request never blocks other callers.
 * SetBaseAddress builds a fresh client, copies the default headers across, swaps it in and
 * disposes the old one. All responses pass through RestResponse.FromHttpResponse. Caller-requested
 * cancellation is rethrown, and every other exception becomes a RestResponse.Error.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CyvaTia.Networking.RestClient.Interfaces;
using CyvaTia.Networking.RestClient.Models;

namespace CyvaTia.Networking.RestClient;

public sealed class RestClient : IRestClient
{
    /// <summary>
    /// Guards only reads and writes of the _httpClient reference, not the header collections or the
    /// sends.
    /// </summary>
    private readonly Lock _clientLock = new();
    /// <summary>
    /// Used both to serialize request bodies and to deserialize JSON responses, except in
    /// OptionsAsync.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    private HttpClient? _httpClient;

    public RestClient(string baseUrl, HttpClient? client = null)
    {
        // Normalization happens before the client is created, so a freshly built client always has
        // a slash-terminated base.
        var normalized = NormalizeBaseUri(new Uri(baseUrl));
        _httpClient = client ?? CreateHttpClient(normalized);

        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
        };
    }

    // ========================================================
    //  Interface implementation
    // ========================================================

    public Uri BaseAddress
    {
        get
        {
            using (_clientLock.EnterScope())
                return _httpClient!.BaseAddress!;
        }
    }

    public bool IsInitialized
    {
        get
        {
            using (_clientLock.EnterScope())
                return _httpClient != null;
        }
    }

    public void SetBaseAddress(Uri baseAddress)
    {
        // Validation runs before taking the lock, so a bad URI leaves the current client
        // untouched.
        if (baseAddress is null) throw new ArgumentNullException(nameof(baseAddress));
        if (!baseAddress.IsAbsoluteUri)
            throw new ArgumentException(
                "BaseAddress must be an absolute URI (e.g. http://192.168.1.10:8080/).",
                nameof(baseAddress));

        var normalized = NormalizeBaseUri(baseAddress);

        using (_clientLock.EnterScope())
        {
            var old  = _httpClient;
            // The replacement is built before the swap, so the field is never left null or
            // pointing at a half-configured client.
            var next = CreateHttpClient(normalized);

            foreach (var header in old!.DefaultRequestHeaders)
                next.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);

            _httpClient = next;
            // Disposal comes after the field is reassigned, so a later snapshot cannot pick up the
            // disposed client.
            old.Dispose();
        }
    }

    public void SetHeader(string key, string? value)
    {
        HttpClient client;
        using (_clientLock.EnterScope())
            client = _httpClient!;

        // Removing first makes this a replace rather than an append, since Add would otherwise add
        // a second value to an existing header.
        if (client.DefaultRequestHeaders.Contains(key))
            client.DefaultRequestHeaders.Remove(key);

        // For example, SetHeader("Authorization", null) clears the header and adds nothing.
        if (string.IsNullOrWhiteSpace(value)) return;
        client.DefaultRequestHeaders.Add(key, value);
    }

    // ========================================================
    //  Requests
    // ========================================================

    public async Task<RestResponse<T>> GetAsync<T>(
        string path, CancellationToken token = default)
    {
        HttpClient client;
        // Snapshot the client once so a concurrent SetBaseAddress cannot change it mid-request.
        using (_clientLock.EnterScope())
            client = _httpClient!;

        try
        {
            var response = await client.GetAsync(path, token);
            return await RestResponse<T>.FromHttpResponse(response, _jsonOptions);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw; // respect the caller's cancellation
        }
        catch (Exception ex)
        {
            // ToString carries the exception type and stack trace, unlike the Message used by the
            // other verbs.
            return RestResponse<T>.Error(ex.ToString());
        }
    }

    public async Task<RestResponse<T>> PostAsync<T>(
        string path, object? body = null, CancellationToken token = default) =>
        await SendWithBodyAsync<T>(HttpMethod.Post, path, body, token);

    public async Task<RestResponse<T>> PutAsync<T>(
        string path, object? body = null, CancellationToken token = default) =>
        await SendWithBodyAsync<T>(HttpMethod.Put, path, body, token);

    public async Task<RestResponse<T>> PatchAsync<T>(
        string path, object? body = null, CancellationToken token = default) =>
        await SendWithBodyAsync<T>(HttpMethod.Patch, path, body, token);

    public async Task<RestResponse<T>> DeleteAsync<T>(
        string path, object? body = null, CancellationToken token = default) =>
        await SendWithBodyAsync<T>(HttpMethod.Delete, path, body, token);


    /// <summary>OPTIONS has no request body — lifted out so the type is unambiguous.</summary>
    public async Task<RestResponse<string>> OptionsAsync(
        string path, CancellationToken token = default)
    {

        HttpClient client;
        using (_clientLock.EnterScope())
            client = _httpClient!;

        try
        {
            using var request  = new HttpRequestMessage(HttpMethod.Options, path);
            var       response = await client.SendAsync(request, token);
            // No serializer options are passed, so FromHttpResponse uses its own case-insensitive
            // defaults. The body text is available in RawContent whatever its format.
            return await RestResponse<string>.FromHttpResponse(response);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return RestResponse<string>.Error(ex.Message);
        }
    }

    // ========================================================
    //  Shared send path for methods that may carry a JSON body
    //  (POST / PUT / PATCH / DELETE). OPTIONS is kept separate.
    // ========================================================

    private async Task<RestResponse<T>> SendWithBodyAsync<T>(
        HttpMethod method, string path, object? body, CancellationToken token)
    {
        HttpClient client;
        using (_clientLock.EnterScope())
            client = _httpClient!;

        try
        {
            // With a null body, Content stays null, so no Content-Type header is sent. Otherwise
            // the body is serialized as UTF-8 JSON.
            using var request = new HttpRequestMessage(method, path)
            {
                Content = body != null
                    ? new StringContent(
                        JsonSerializer.Serialize(body, _jsonOptions),
                        Encoding.UTF8,
                        "application/json")
                    : null
            };

            var response = await client.SendAsync(request, token);
            return await RestResponse<T>.FromHttpResponse(response, _jsonOptions);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return RestResponse<T>.Error(ex.Message);
        }
    }

    // ========================================================
    //  Helpers
    // ========================================================

    private static HttpClient CreateHttpClient(Uri baseAddress)
    {
        // On iOS/Android Xamarin.Forms or plain .NET MAUI the system proxy
        // is usually fine, but on LAN targets you almost always want it off —
        // a stray system proxy will silently intercept local traffic.
        if (!OperatingSystem.IsBrowser())
        {
            // The handler is passed without a disposeHandler flag, so disposing the HttpClient
            // also disposes the handler.
            return new HttpClient(new HttpClientHandler
            {
                UseProxy = false,
                Proxy    = null,
            }) { BaseAddress = baseAddress };
        }

        // Browser/WASM: let the browser handle proxies/CORS.
        return new HttpClient { BaseAddress = baseAddress };
    }

    private static Uri NormalizeBaseUri(Uri uri) =>
        uri.AbsoluteUri.EndsWith("/")
            ? uri
            : new Uri(uri.AbsoluteUri + "/");

    public async ValueTask DisposeAsync()
    {
        HttpClient? client;
        using (_clientLock.EnterScope())
            client = _httpClient;

        // Disposal is synchronous, and the await exists only to satisfy the ValueTask signature.
        client!.Dispose();
        await Task.CompletedTask;
    }
}
