using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Server;

/// <summary>
/// The invite preview and the address lookup routes. The address routes stand in for the server's places provider
/// (outside): a search answers one suggestion made from the text typed, and resolve splits that text into parts
/// (no map data, no coordinates).
/// </summary>
public static partial class OrganizationRoutes
{
    private static readonly JsonSerializerOptions Pascal = new() { PropertyNameCaseInsensitive = true };

    public static void MapHttp(WebApplication app)
    {
        app.MapPost("/api/organizations/invites/preview", async (HttpContext http) =>
        {
            var request = await ReadAsync<OrganizationInvitePreviewRequestDto>(http);
            var store = http.RequestServices.GetRequiredService<ServerStore>();
            lock (store.Sync)
            {
                if (request is null || OrganizationsArea.FindInvite(store, request.Code, request.Reference, request.Token) is not var (org, invite))
                    return Results.Json(new { Message = "That invite code is invalid or expired." }, Pascal, statusCode: 404);
                var at = invite.Email.IndexOf('@');
                return Results.Json(new OrganizationInvitePreviewResponseDto
                {
                    OrganizationName = org.Name, MaskedEmail = at <= 0 ? "***" : $"{invite.Email[0]}***{invite.Email[at..]}", ExpiresUtc = invite.ExpiresUtc
                }, Pascal);
            }
        });
        app.MapPost("/api/organizations/address/search", async (HttpContext http) =>
        {
            var request = await ReadAsync<OrganizationAddressSearchRequestDto>(http);
            return RequestContext.RunHttp(http, ctx =>
            {
                if (request is null || !ctx.IsMember(request.OrganizationId)) return Results.Text("You are not a member of this organization.", statusCode: 403);
                var text = Regex.Replace(request.SearchText ?? string.Empty, @"\s+", " ").Trim();
                if (text.Length < 3) return Results.Json(Array.Empty<OrganizationAddressSuggestionDto>(), Pascal);
                if (text.Length > 500) return Results.Text("The address is too long.", statusCode: 400);
                var parts = Parts(text);
                var region = request.Context?.PreferredRegionCode ?? request.Context?.RegionCodes.FirstOrDefault();
                return Results.Json(new[]
                {
                    new OrganizationAddressSuggestionDto
                    {
                        ProviderId = "text:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new TextAddress(text, region)))),
                        PrimaryText = parts[0], SecondaryText = string.Join(", ", parts.Skip(1)), FullText = string.Join(", ", parts)
                    }
                }, Pascal);
            });
        });
        app.MapPost("/api/organizations/address/resolve", async (HttpContext http) =>
        {
            var request = await ReadAsync<OrganizationAddressResolveRequestDto>(http);
            return RequestContext.RunHttp(http, ctx =>
            {
                if (request is null || !ctx.IsMember(request.OrganizationId)) return Results.Text("You are not a member of this organization.", statusCode: 403);
                if (Decode(request.ProviderId) is not { } address) return Results.Text("That address could not be found.", statusCode: 404);
                return Results.Json(Resolve(request.ProviderId, address), Pascal);
            });
        });
    }

    private sealed record TextAddress(string Text, string? Region);

    private static string[] Parts(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } parts ? parts : [text];

    private static TextAddress? Decode(string? providerId)
    {
        if (providerId is null || !providerId.StartsWith("text:", StringComparison.Ordinal)) return null;
        try
        {
            return JsonSerializer.Deserialize<TextAddress>(Encoding.UTF8.GetString(Convert.FromBase64String(providerId[5..])));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>"12 Main Street, Suburb, Town 1234, Country": line 1, then line 2 when there are four or more parts, the locality with its postcode, and the country.</summary>
    private static OrganizationAddressDto Resolve(string providerId, TextAddress address)
    {
        var parts = Parts(address.Text).ToList();
        string? country = parts.Count >= 3 ? parts[^1] : null;
        if (country is not null) parts.RemoveAt(parts.Count - 1);
        string? postcode = null, locality = null;
        if (parts.Count >= 2)
        {
            var last = parts[^1];
            var match = PostcodePattern().Match(last);
            if (match.Success)
            {
                postcode = match.Value.Trim();
                last = (last[..match.Index] + last[(match.Index + match.Length)..]).Trim();
            }
            locality = last.Length > 0 ? last : null;
            parts.RemoveAt(parts.Count - 1);
        }
        return new OrganizationAddressDto
        {
            ProviderId = providerId, FormattedAddress = string.Join(", ", Parts(address.Text)), AddressLine1 = parts.FirstOrDefault(),
            AddressLine2 = parts.Count > 1 ? string.Join(", ", parts.Skip(1)) : null, Locality = locality, PostalCode = postcode,
            Country = country, CountryCode = address.Region?.ToUpperInvariant()
        };
    }

    [GeneratedRegex(@"\b\d{3,6}\b")]
    private static partial Regex PostcodePattern();

    private static async Task<T?> ReadAsync<T>(HttpContext http) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, Pascal);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
