/*
 * Keeps a device id in preferences. The first call generates a GUID string and stores it, and
 * later calls return the stored value; a stored value that is blank or whitespace is replaced. The
 * device name is the machine name. Both methods do their work synchronously, return completed
 * tasks and ignore the token.
 */
using CyvaTia.Networking.JwtRestClient.Interfaces;
using JobTracker.Client.Core.Services.Abstractions;

namespace JobTracker.Client.Core.Services.Auth;

/// <summary>
/// Supplies a stable device id and a friendly device name to the JWT client.
/// </summary>
public sealed class PreferencesDeviceIdentityProvider(
    IPreferencesService preferences) : IDeviceIdentityProvider
{
    private const string DeviceIdKey = "device.id";

    public Task<string> GetOrCreateDeviceIdAsync(
        CancellationToken token = default)
    {
        var deviceId = preferences.Get<string?>(
            DeviceIdKey,
            null
        );

        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return Task.FromResult(deviceId);
        }

        // Guid.ToString() with no format gives the 36-character hyphenated form.
        deviceId = Guid.NewGuid().ToString();

        preferences.Set(
            DeviceIdKey,
            deviceId
        );

        return Task.FromResult(deviceId);
    }

    public Task<string> GetDeviceNameAsync(
        CancellationToken token = default)
    {
        return Task.FromResult(Environment.MachineName);
    }
}
