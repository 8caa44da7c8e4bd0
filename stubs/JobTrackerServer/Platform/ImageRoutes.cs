using System.Globalization;
using System.Security.Cryptography;
using JobTracker.Shared.Permissions;

namespace JobTracker.Server;

/// <summary>
/// Profile images, organization logos and document logos (upload, download, thumbnail, reset) and member thumbnails.
/// Images are kept as uploaded; the thumbnail routes answer the same bytes (no image processing here).
/// </summary>
public static class ImageRoutes
{
    private const int MaximumUploadBytes = 12 * 1024 * 1024;

    public static void MapHttp(WebApplication app)
    {
        app.MapGet("/api/accounts/me/profile-image", (HttpContext http) => RequestContext.RunHttp(http, ctx => Serve(ctx.Account.ProfileImage)));
        // Serves the full uploaded bytes, up to 12 MiB, because this stub resizes nothing. The
        // real thumbnail route returns a reduced image.
        app.MapGet("/api/accounts/me/profile-image/thumbnail", (HttpContext http) => RequestContext.RunHttp(http, ctx => Serve(ctx.Account.ProfileImage)));
        app.MapPost("/api/accounts/me/profile-image", async (HttpContext http) =>
        {
            var upload = await ReadAsync(http);
            return RequestContext.RunHttp(http, ctx =>
            {
                if (upload.Problem is not null) return Results.Text(upload.Problem, statusCode: 400);
                ctx.Account.ProfileImage = upload.Image;
                Changed(ctx);
                return Version(upload.Image);
            });
        });
        app.MapDelete("/api/accounts/me/profile-image", (HttpContext http) => RequestContext.RunHttp(http, ctx =>
        {
            ctx.Account.ProfileImage = null;
            Changed(ctx);
            return Version(null);
        }));
        app.MapGet("/api/organizations/members/profile-image/thumbnail", (HttpContext http, Guid organizationId, Guid accountId) =>
            RequestContext.RunHttp(http, ctx =>
                !ctx.IsMember(organizationId) ? Results.Text("You are not a member of this organization.", statusCode: 403)
                : !ctx.Store.Organizations[organizationId].Members.ContainsKey(accountId) ? Results.Text("That member was not found.", statusCode: 404)
                : Serve(ctx.Store.Accounts[accountId].ProfileImage)));

        MapOrganizationImage(app, "logo", o => o.Logo, (o, image) => o.Logo = image, null);
        MapOrganizationImage(app, "document-logo", o => o.DocumentLogo, (o, image) => o.DocumentLogo = image, OrganizationPermissionKeys.DetailsView);
    }

    private static void MapOrganizationImage(WebApplication app, string name, Func<Organization, StoredImage?> get, Action<Organization, StoredImage?> set, string? viewKey)
    {
        IResult Read(HttpContext http, Guid organizationId) => RequestContext.RunHttp(http, ctx =>
            !ctx.IsMember(organizationId) || viewKey is not null && !ctx.Has(organizationId, viewKey)
                ? Results.Text("You do not have permission to see this image.", statusCode: 403)
                : Serve(get(ctx.Store.Organizations[organizationId])));

        IResult Write(HttpContext http, Guid organizationId, StoredImage? image, string? problem) => RequestContext.RunHttp(http, ctx =>
        {
            if (ctx.Deny(organizationId, OrganizationPermissionKeys.DetailsEdit) is { } denied) return Results.Text(denied.ErrorMessage!, statusCode: 403);
            if (problem is not null) return Results.Text(problem, statusCode: 400);
            var org = ctx.Store.Organizations[organizationId];
            set(org, image);
            ctx.Activity(organizationId, "organization.profile.updated", image is null ? $"Removed the {name.Replace('-', ' ')}" : $"Changed the {name.Replace('-', ' ')}",
                OrganizationPermissionKeys.DetailsEdit, null, null);
            if (name == "logo") ctx.Store.AccessChanged(ctx, org);
            else ctx.WorkspaceChanged(organizationId, WorkspaceChangeKind.OrganizationAdministration);
            return Version(image);
        });

        app.MapGet($"/api/organizations/{name}", (HttpContext http, Guid organizationId) => Read(http, organizationId));
        app.MapGet($"/api/organizations/{name}/thumbnail", (HttpContext http, Guid organizationId) => Read(http, organizationId));
        app.MapPost($"/api/organizations/{name}", async (HttpContext http, Guid organizationId) =>
        {
            var upload = await ReadAsync(http);
            return Write(http, organizationId, upload.Image, upload.Problem);
        });
        app.MapDelete($"/api/organizations/{name}", (HttpContext http, Guid organizationId) => Write(http, organizationId, null, null));
    }

    private static void Changed(RequestContext ctx)
    {
        foreach (var org in ctx.Store.Organizations.Values.Where(o => o.Members.ContainsKey(ctx.AccountId)))
            ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
    }

    public static IResult Serve(StoredImage? image) =>
        image is null ? Results.Text("There is no image.", statusCode: 404) : Results.Bytes(image.Bytes, image.ContentType);

    private static IResult Version(StoredImage? image) => Results.Json(new { version = image?.Version });

    /// <summary>Reads an image upload: 1 B to 12 MiB, an image media type, focal point and zoom headers in invariant form.</summary>
    public static async Task<(StoredImage? Image, string? Problem)> ReadAsync(HttpContext http)
    {
        var type = http.Request.ContentType?.Split(';')[0].Trim() ?? string.Empty;
        if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return (null, "Choose a PNG, JPEG, GIF or WebP image.");
        if (http.Request.ContentLength > MaximumUploadBytes) return (null, "The image is larger than 12 MB.");
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        if (buffer.Length is 0 or > MaximumUploadBytes) return (null, buffer.Length == 0 ? "The image is empty." : "The image is larger than 12 MB.");
        foreach (var header in new[] { "X-Image-Focal-X", "X-Image-Focal-Y", "X-Image-Crop-Zoom" })
            if (http.Request.Headers[header].ToString() is { Length: > 0 } value
                && !(double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) && number >= 0))
                return (null, $"The {header} header is not a number.");
        var bytes = buffer.ToArray();
        return (new StoredImage(Convert.ToHexString(SHA256.HashData(bytes))[..20].ToLowerInvariant(), bytes, type), null);
    }
}
