using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Decoded bitmaps by key. Concurrent requests for one key share a single download; a download that
/// fails or cannot be decoded is not kept, so a later request tries again.
/// </summary>
internal sealed class AvaloniaBitmapCache<TKey> : IDisposable where TKey : notnull
{
    private readonly Dictionary<TKey, Task<Bitmap?>> _entries = new();
    private readonly object _sync = new();
    private bool _disposed;

    public async Task<Bitmap?> GetAsync(TKey key, Func<CancellationToken, Task<byte[]?>> download, CancellationToken cancellationToken = default)
    {
        Task<Bitmap?> entry;
        lock (_sync)
        {
            if (_disposed) return null;
            if (!_entries.TryGetValue(key, out entry!))
            {
                // The shared load is not tied to one caller's token; a caller that cancels only
                // stops waiting for it.
                entry = LoadAsync(download);
                _entries[key] = entry;
            }
        }

        var bitmap = await entry.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (bitmap is null)
        {
            lock (_sync)
            {
                if (_entries.TryGetValue(key, out var current) && current == entry) _entries.Remove(key);
            }
        }
        return bitmap;
    }

    private static async Task<Bitmap?> LoadAsync(Func<CancellationToken, Task<byte[]?>> download)
    {
        try
        {
            var bytes = await download(CancellationToken.None).ConfigureAwait(false);
            if (bytes is not { Length: > 0 }) return null;
            using var stream = new MemoryStream(bytes, writable: false);
            return new Bitmap(stream);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        Task<Bitmap?>[] entries;
        lock (_sync)
        {
            _disposed = true;
            entries = [.. _entries.Values];
            _entries.Clear();
        }
        foreach (var entry in entries)
            if (entry.IsCompletedSuccessfully) entry.Result?.Dispose();
    }
}
