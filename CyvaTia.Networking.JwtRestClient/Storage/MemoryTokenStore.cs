/*
 * An ITokenStore that keeps one StoredToken in a field, so its contents are lost with the
 * instance; each save overwrites the last one.
 */
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Models;

namespace CyvaTia.Networking.JwtRestClient.Storage;

public sealed class MemoryTokenStore : ITokenStore
{
    private StoredToken? _token;

    public Task SaveAsync(StoredToken token, CancellationToken cancellationToken = default)
    {
        _token = token;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the stored reference itself, or null before any save or after ClearAsync.
    /// </summary>
    public Task<StoredToken?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_token);

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _token = null;
        return Task.CompletedTask;
    }
}
