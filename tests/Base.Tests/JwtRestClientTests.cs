/*
 * Tests JwtRestClient over FakeRest, which records every POST path and answers it with whatever
 * RestResponse was placed in Next. The expiry checks sign in with hand-built tokens whose payload
 * carries or lacks exp, then call IsJwtExpired with and without extra skew. The recovery checks
 * feed prepared replies and compare the mapped result fields. xUnit creates a new instance for
 * each test, so each test starts with a fresh FakeRest and an empty Paths list.
 */
using System.Net;
using System.Text;
using CyvaTia.Networking.JwtRestClient;
using CyvaTia.Networking.JwtRestClient.Enums;
using CyvaTia.Networking.JwtRestClient.Models;
using CyvaTia.Networking.RestClient.Interfaces;
using CyvaTia.Networking.RestClient.Models;

namespace Base.Tests;

public sealed class JwtRestClientTests
{
    private readonly FakeRest _rest = new();

    [Fact]
    public async Task Expiry_is_read_from_the_token_with_skew()
    {
        var client = new JwtRestClient(_rest);
        // Before any sign-in there is no token, and that counts as expired.
        Assert.True(client.IsJwtExpired());

        await SignInAsync(client, Jwt($$"""{"exp":{{DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeSeconds()}}}"""));
        Assert.False(client.IsJwtExpired());
        // exp lies about 30 seconds ahead, so the token is still valid with the default skew. A
        // 60-second skew moves the cut-off past exp, so the same token reads as expired.
        Assert.True(client.IsJwtExpired(TimeSpan.FromSeconds(60)));

        await SignInAsync(client, Jwt("""{"sub":"no-exp"}"""));
        // A token without an exp claim is treated as expired rather than as never expiring.
        Assert.True(client.IsJwtExpired());
    }

    [Fact]
    public async Task Password_recovery_replies_are_mapped_to_results()
    {
        var client = new JwtRestClient(_rest);
        _rest.Next = new RestResponse<PasswordRecoveryResponse>
        {
            StatusCode = HttpStatusCode.TooManyRequests,
            Data = new() { Success = true, Kind = PasswordRecoveryOutcomeKind.RequestAccepted, Message = "Slow down." }
        };
        var throttled = await client.RequestPasswordRecoveryAsync("a@b.c");
        // The HTTP status overrides the body. A 429 is a failure mapped to Rejected even though
        // Data says Success and RequestAccepted, and the server's message is kept.
        Assert.Equal((false, PasswordRecoveryOutcomeKind.Rejected, "Slow down."), (throttled.IsSuccess, throttled.Kind, throttled.Message));

        _rest.Next = new RestResponse<PasswordRecoveryResponse> { StatusCode = HttpStatusCode.OK, RawContent = "" };
        // A 200 with empty content and no Data gives a failure with the client's generic message.
        var unreadable = await client.RequestPasswordRecoveryAsync("a@b.c");
        Assert.Equal((false, "The request could not be completed."), (unreadable.IsSuccess, unreadable.Message));

        var expires = DateTime.UtcNow.AddMinutes(10);
        _rest.Next = new RestResponse<PasswordRecoveryResponse>
        {
            StatusCode = HttpStatusCode.OK,
            Data = new() { Success = true, Kind = PasswordRecoveryOutcomeKind.ResetTicketIssued, Message = "Ok", ResetTicket = "t-1", ExpiresUtc = expires }
        };
        var issued = await client.RequestPasswordRecoveryAsync("a@b.c");
        Assert.True(issued.IsResetTicketIssued);
        Assert.Equal(("t-1", expires, "Ok"), (issued.ResetTicket, issued.ExpiresUtc, issued.Message));

        // A blank email fails before any request is sent. The count stays at 3, one POST for each
        // of the three earlier calls.
        Assert.False((await client.RequestPasswordRecoveryAsync(" ")).IsSuccess);
        Assert.Equal(3, _rest.Paths.Count);
    }

    private Task SignInAsync(JwtRestClient client, string jwt)
    {
        _rest.Next = new RestResponse<LoginResponse>
        {
            StatusCode = HttpStatusCode.OK,
            Data = new() { Success = true, Kind = AuthOutcomeKind.Authenticated, AccessToken = jwt, RefreshToken = "r" }
        };
        return client.LoginAsync("a@b.c", "pw");
    }

    /// <summary>
    /// Builds a three-part header.payload.signature token. The payload is base64url: standard
    /// base64 with the '=' padding trimmed, '+' swapped for '-' and '/' swapped for '_'.
    /// </summary>
    private static string Jwt(string payload) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>Stands in for the REST transport: every POST answers with the prepared response.</summary>
    private sealed class FakeRest : IRestClient
    {
        public object? Next { get; set; }
        public List<string> Paths { get; } = [];
        public Uri BaseAddress => new("https://example.invalid/");
        public bool IsInitialized => true;
        public void SetBaseAddress(Uri baseAddress) { }
        public void SetHeader(string key, string? value) { }
        /// <summary>
        /// Next is cast to RestResponse&lt;T&gt;, so it must hold a response of the type the call
        /// expects, or the cast throws InvalidCastException.
        /// </summary>
        public Task<RestResponse<T>> PostAsync<T>(string path, object? body = null, CancellationToken token = default)
        {
            Paths.Add(path);
            return Task.FromResult((RestResponse<T>)Next!);
        }
        /// <summary>
        /// Only POST is answered; any other verb throws NotSupportedException and fails the test
        /// that reaches it.
        /// </summary>
        public Task<RestResponse<T>> GetAsync<T>(string path, CancellationToken token = default) => throw new NotSupportedException();
        public Task<RestResponse<T>> PutAsync<T>(string path, object? body = null, CancellationToken token = default) => throw new NotSupportedException();
        public Task<RestResponse<T>> PatchAsync<T>(string path, object? body = null, CancellationToken token = default) => throw new NotSupportedException();
        public Task<RestResponse<T>> DeleteAsync<T>(string path, object? body = null, CancellationToken token = default) => throw new NotSupportedException();
        public Task<RestResponse<string>> OptionsAsync(string path, CancellationToken token = default) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
