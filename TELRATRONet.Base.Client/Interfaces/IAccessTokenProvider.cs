namespace TELRATRONet.Base.Client.Interfaces;

/// <summary>Hands the transport the current access token; it must not throw.</summary>
public interface IAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken = default);
}
