/*
 * Keeps string-keyed preferences as JSON elements in memory and writes the whole set to a single
 * JSON file after every change. The file is read once, in the constructor. An unreadable or
 * malformed file is logged and replaced by an empty set. Reads, writes and saves all take the same
 * lock, so a save always sees a consistent dictionary.
 */
using JobTracker.Client.Avalonia.Logging;
using JobTracker.Client.Core.Services.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace JobTracker.Client.Avalonia.Services;

public sealed class AvaloniaPreferencesService : IPreferencesService
{
    private readonly string _filePath;
    /// <summary>
    /// Values stay as raw JSON until read, so Get can convert them to whatever type the caller asks
    /// for.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _store;
    private readonly object _sync = new();
    private readonly ILogger<AvaloniaPreferencesService> _logger;

    public AvaloniaPreferencesService(
        AvaloniaApplicationPaths paths,
        ILogger<AvaloniaPreferencesService> logger)
    {
        _logger = logger;
        // Makes sure the data directory exists, so later temp-file writes have somewhere to go.
        Directory.CreateDirectory(paths.LocalDataDirectory);
        _filePath = paths.PreferencesFile;
        if (File.Exists(_filePath))
        {
            try
            {
                string json = File.ReadAllText(_filePath);
                // A file holding the JSON literal null deserializes to null, which also yields an
                // empty store.
                _store = JsonSerializer
                    .Deserialize<Dictionary<string, JsonElement>>(json)
                    ?? new Dictionary<string, JsonElement>();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or JsonException)
            {
                JobTrackerLog.PreferencesLoadFailed(_logger, exception);
                _store = new Dictionary<string, JsonElement>();
            }
        }
        else _store = new Dictionary<string, JsonElement>();
    }

    public T Get<T>(string key, T defaultValue)
    {
        lock (_sync)
        {
            if (!_store.TryGetValue(key, out JsonElement element)) return defaultValue;
            try
            {
                // A stored JSON null, or a value that does not fit T, falls back to defaultValue
                // instead of throwing.
                return JsonSerializer.Deserialize<T>(element) ?? defaultValue;
            }
            catch (Exception exception) when (
                exception is JsonException or NotSupportedException)
            {
                JobTrackerLog.PreferenceReadFailed(
                    _logger, exception, key);
                return defaultValue;
            }
        }
    }

    public void Set<T>(string key, T value)
    {
        // Serializes outside the lock. If serialization throws, the store is left unchanged and no
        // save happens.
        JsonElement element = JsonSerializer.SerializeToElement(value);
        lock (_sync)
        {
            _store[key] = element;
            SaveLocked();
        }
    }

    public void Remove(string key)
    {
        lock (_sync)
        {
            // Removing a missing key skips the disk write.
            if (_store.Remove(key)) SaveLocked();
        }
    }

    private void SaveLocked()
    {
        // Each save gets a unique temp name, so leftovers from an earlier failed save never
        // collide with a new one.
        string temp = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(_store));
            // Moving over the target replaces the file in one step, and a failure leaves the
            // previous file in place.
            File.Move(temp, _filePath, overwrite: true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            JobTrackerLog.PreferencesSaveFailed(_logger, exception);
        }
        finally
        {
            // After a successful move the temp file no longer exists. It is deleted here only when
            // the write or the move failed.
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                JobTrackerLog.PreferenceCleanupFailed(_logger, exception);
            }
        }
    }
}
