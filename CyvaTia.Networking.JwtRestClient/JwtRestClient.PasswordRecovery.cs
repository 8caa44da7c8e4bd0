using CyvaTia.Networking.JwtRestClient.Models;
using CyvaTia.Networking.RestClient.Models;

namespace CyvaTia.Networking.JwtRestClient;

public sealed partial class JwtRestClient
{
    private static PasswordRecoveryResult MapPasswordRecoveryResponse(
        RestResponse<PasswordRecoveryResponse> response)
    {
        if (response.Data == null)
            return PasswordRecoveryResult.Rejected(SafeResponseMessage(response.RawContent));

        if (!response.IsSuccess || !response.Data.Success)
            return PasswordRecoveryResult.Rejected(SafeResponseMessage(response.Data.Message));

        return new PasswordRecoveryResult
        {
            IsSuccess = true,
            Kind = response.Data.Kind,
            Message = response.Data.Message,
            ResetTicket = response.Data.ResetTicket,
            ExpiresUtc = response.Data.ExpiresUtc,
            ResendAvailableUtc = response.Data.ResendAvailableUtc
        };
    }
}
