/*
 * Async persistence for a StoredToken; LoadAsync may return null when nothing is stored, and every
 * call accepts a cancellation token.
 */
using CyvaTia.Networking.JwtRestClient.Models;

namespace CyvaTia.Networking.JwtRestClient.Interfaces;

public interface ITokenStore
{
    Task SaveAsync(StoredToken token, CancellationToken cancellationToken = default);
    Task<StoredToken?> LoadAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
