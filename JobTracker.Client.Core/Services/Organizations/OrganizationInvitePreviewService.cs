/*
 * Sends an invite code to the server's preview endpoint and turns the reply into a found or
 * not-found outcome. A successful reply yields the organisation name, masked email and expiry, and
 * any other reply yields the same generic message.
 */
using CyvaTia.Networking.RestClient.Interfaces;
using CyvaTia.Networking.RestClient.Models;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.Services.Organizations;

public sealed class OrganizationInvitePreviewService : IOrganizationInvitePreviewService
{
    private readonly IRestClient _restClient;
    private const string GenericErrorMessage = "That invite code is invalid or expired.";

    public OrganizationInvitePreviewService(IRestClient restClient)
    {
        _restClient = restClient;
    }

    public async Task<OrganizationInvitePreviewOutcome> PreviewCodeAsync(string code)
    {
        var request = new OrganizationInvitePreviewRequestDto { Code = code };
        RestResponse<OrganizationInvitePreviewResponseDto> response =
            await _restClient.PostAsync<OrganizationInvitePreviewResponseDto>(
                "/api/organizations/invites/preview",
                request);

        // A failed request and an empty body map to the same NotFound message, so callers cannot
        // tell which failure occurred.
        if (!response.IsSuccess || response.Data is null)
        {
            return OrganizationInvitePreviewOutcome.NotFound(GenericErrorMessage);
        }

        var data = response.Data;
        return OrganizationInvitePreviewOutcome.Found(
            data.OrganizationName,
            data.MaskedEmail,
            data.ExpiresUtc);
    }
}
