/*
 * Wraps an HTTP response as status code, raw body text, media type, request URL and, for JSON
 * bodies, a value deserialized into T. FromHttpResponse builds it from a live HttpResponseMessage.
 * Error builds one for a request that never produced a response, so callers check a single type
 * either way.
 */
using System.Net;
using System.Text.Json;

namespace CyvaTia.Networking.RestClient.Models;

public class RestResponse<T>
{
    public HttpStatusCode StatusCode { get; init; }
    /// <summary>
    /// The range covers 200–299 inclusive, so 204 counts as success and 301 or 404 does not.
    /// </summary>
    public bool IsSuccess => (int)StatusCode is >= 200 and <= 299;

    /// <summary>The deserialized body, or <c>default</c> if empty / unparseable.</summary>
    public T? Data { get; init; }

    public string? RawContent { get; init; }
    public string? ContentType { get; init; }
    public string? RequestUrl { get; init; }
    public string? ErrorMessage { get; init; }

    public static async Task<RestResponse<T>> FromHttpResponse(
        HttpResponseMessage response,
        JsonSerializerOptions? options = null)
    {
        var contentType = response.Content.Headers.ContentType?.MediaType;
        // The whole body is buffered as a string before any parsing, so RawContent is filled even
        // when deserialization fails.
        var raw = await response.Content.ReadAsStringAsync();

        // Only JSON bodies are deserialized into T. Everything else is
        // surfaced through RawContent / ContentType so callers can handle
        // XML, CSV, HTML, or plain text without the wrapper guessing wrong.
        T? data = default;
        string? parseError = null;
        try
        {
            // A match like "application/problem+json" fails this check because the substring is
            // absent, leaving Data at default.
            if (!string.IsNullOrWhiteSpace(raw) &&
                contentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                data = JsonSerializer.Deserialize<T>(
                    raw,
                    options ?? new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }
        catch (Exception ex)
        {
            // Data stays at default here, but StatusCode and RawContent are still returned. A 200
            // with broken JSON therefore reports IsSuccess true with ErrorMessage set.
            parseError = $"JSON parse error: {ex.Message}";
        }

        return new RestResponse<T>
        {
            StatusCode = response.StatusCode,
            Data = data,
            RawContent = raw,
            ContentType = contentType,
            RequestUrl = response.RequestMessage?.RequestUri?.ToString(),
            ErrorMessage = parseError,
        };
    }

    /// <summary>
    /// Defaults to 500 even though no server answered, and RequestUrl is left null.
    /// </summary>
    public static RestResponse<T> Error(
        string errorMessage,
        HttpStatusCode statusCode = HttpStatusCode.InternalServerError) =>
        new()
        {
            StatusCode = statusCode,
            ErrorMessage = errorMessage,
            Data = default,
            RawContent = null,
            ContentType = null,
        };

    public override string ToString() =>
        $"[{(int)StatusCode}] {StatusCode} | {(IsSuccess ? "Success" : "Failed")} | {RequestUrl}";
}
