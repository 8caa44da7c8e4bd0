/*
 * Describes a JSON-oriented HTTP client whose base address and default headers can change between
 * calls. Every verb returns a RestResponse wrapper rather than the raw HTTP message. OPTIONS
 * always yields string-typed data, and only POST, PUT, PATCH and DELETE accept an optional request
 * body.
 */
using CyvaTia.Networking.RestClient.Models;

namespace CyvaTia.Networking.RestClient.Interfaces;

public interface IRestClient : IAsyncDisposable
{
    Uri BaseAddress { get; }
    bool IsInitialized { get; }

    void SetBaseAddress(Uri baseAddress);

    Task<RestResponse<T>> GetAsync<T>(
        string path, CancellationToken token = default);

    Task<RestResponse<T>> PostAsync<T>(
        string path, object? body = null, CancellationToken token = default);

    Task<RestResponse<T>> PutAsync<T>(
        string path, object? body = null, CancellationToken token = default);

    Task<RestResponse<T>> PatchAsync<T>(
        string path, object? body = null, CancellationToken token = default);

    Task<RestResponse<T>> DeleteAsync<T>(
        string path, object? body = null, CancellationToken token = default);

    Task<RestResponse<string>> OptionsAsync(
        string path, CancellationToken token = default);

    /// <summary>
    /// A null or blank value is meant to clear the header rather than set an empty one.
    /// </summary>
    void SetHeader(string key, string? value);
}
