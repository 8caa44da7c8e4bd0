/*
 * Keeps the current refresh token in memory and, only when the token asks to be remembered, also
 * writes it to disk encrypted with Windows DPAPI for the current user. One semaphore serialises
 * SaveAsync, LoadAsync and ClearAsync, so the cached field and the file change together. LoadAsync
 * prefers the in-memory token, then reads and decrypts the file. It deletes the file when
 * decryption fails or the content lacks a subject, a refresh token or the remember flag.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Models;
using JobTracker.Client.Avalonia.Logging;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Windows DPAPI refresh-token storage.
/// No refresh token is written unless the operator explicitly enabled remembered sign-in.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProtectedTokenStore : ITokenStore, IDisposable
{
    /// <summary>
    /// The same entropy must be used to protect and unprotect; with any other value existing files
    /// fail to decrypt and are deleted on load.
    /// </summary>
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("D4RKNet.JobTracker.RefreshState.v1");

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILogger<WindowsProtectedTokenStore> _logger;
    private readonly string _filePath;
    /// <summary>
    /// Holds the token for this process run even when it is not remembered, so it is lost when the
    /// process exits.
    /// </summary>
    private StoredToken? _sessionToken;

    public WindowsProtectedTokenStore(AvaloniaApplicationPaths paths, ILogger<WindowsProtectedTokenStore> logger)
    {
        _logger = logger;
        _filePath = paths.RememberedSessionFile;
    }

    public async Task SaveAsync(StoredToken token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A non-remembered token stays in memory only, and any earlier file is removed so it
            // is not loaded on the next start.
            if (!token.RememberMe)
            {
                _sessionToken = token;
                DeletePersistedToken();
                return;
            }

            var json = JsonSerializer.SerializeToUtf8Bytes(token);
            var protectedBytes = ProtectedData.Protect(json, AdditionalEntropy, DataProtectionScope.CurrentUser);
            var directory = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(directory);
            // The temporary file sits beside the target with a leading dot and a random GUID, so
            // the real file is only ever replaced by a fully written one.
            var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
                File.Move(temporaryPath, _filePath, overwrite: true);
                // The cache is updated only after the move succeeds.
                _sessionToken = token;
            }
            finally
            {
                // Cleans up after a failed write or move; after a successful move the temporary
                // path no longer exists.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<StoredToken?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A cached token wins over whatever is on disk.
            if (_sessionToken is not null) return _sessionToken;
            if (!File.Exists(_filePath)) return null;

            try
            {
                var protectedBytes = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
                var json = ProtectedData.Unprotect(protectedBytes, AdditionalEntropy, DataProtectionScope.CurrentUser);
                var token = JsonSerializer.Deserialize<StoredToken>(json);
                if (token is null || !token.RememberMe || string.IsNullOrWhiteSpace(token.Subject)
                    || string.IsNullOrWhiteSpace(token.RefreshToken))
                {
                    DeletePersistedToken();
                    return null;
                }
                _sessionToken = token;
                return token;
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
            {
                // The ciphertext cannot be used after profile/password damage. Remove only this
                // derived local state; no server-side revocation or password change is implied.
                JobTrackerLog.RememberedSessionLoadFailed(_logger, ex);
                // Cleanup failures are only logged here, so a damaged file makes the load return
                // null instead of throwing.
                DeletePersistedTokenBestEffort();
                return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The cache is cleared before the delete, so it is empty even if the file deletion
            // throws.
            _sessionToken = null;
            DeletePersistedToken();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();

    private void DeletePersistedToken()
    {
        if (File.Exists(_filePath)) File.Delete(_filePath);
    }

    private void DeletePersistedTokenBestEffort()
    {
        try { DeletePersistedToken(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            JobTrackerLog.RememberedSessionCleanupFailed(_logger, ex);
        }
    }
}
