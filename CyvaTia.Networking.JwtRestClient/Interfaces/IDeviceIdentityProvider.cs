/*
 * Supplies a device identifier and a display name, both fetched asynchronously and cancellable.
 */
namespace CyvaTia.Networking.JwtRestClient.Interfaces;

public interface IDeviceIdentityProvider
{
    Task<string> GetOrCreateDeviceIdAsync(CancellationToken token = default);
    Task<string> GetDeviceNameAsync(CancellationToken token = default);
}
