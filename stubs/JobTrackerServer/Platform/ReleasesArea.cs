using System.Text.Json;
using JobTracker.Shared.Commands.Administration.Releases;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Validation;

namespace JobTracker.Server;

/// <summary>
/// Desktop releases: administered by the accounts named in the setting Releases:Administrators (e-mails), listed
/// unauthenticated at GET api/releases/desktop/. The installers themselves are not served here (their download
/// origin is outside); publishing needs the setting Releases:DownloadBaseUrl (https, non-loopback, path "/").
/// </summary>
public static class ReleasesArea
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static string? DownloadBase(ServerStore store) =>
        store.Settings["Releases:DownloadBaseUrl"] is { } url && ReleaseRules.IsDownloadBase(url) ? url : null;

    public static void Map(RequestRouter router)
    {
        router.On<GetAppReleasesRequest, CommandResponse<ReleaseCatalogueDto>>((_, ctx) =>
            !ctx.Store.IsAdministrator(ctx.Account) ? ctx.Fail<ReleaseCatalogueDto>(ErrorType.AccessDenied, "Only release administrators can manage releases.")
            : ctx.Ok(new ReleaseCatalogueDto
            {
                Releases = ctx.Store.Releases.OrderByDescending(r => r.Bundle.Build).ToList(), DownloadsConfigured = DownloadBase(ctx.Store) is not null
            }));
        router.On<SaveAppReleaseAction, CommandResponse<AppReleaseDto>>(Save);
    }

    private static CommandResponse<AppReleaseDto> Save(SaveAppReleaseAction r, RequestContext ctx)
    {
        var store = ctx.Store;
        if (!store.IsAdministrator(ctx.Account)) return ctx.Fail<AppReleaseDto>(ErrorType.AccessDenied, "Only release administrators can manage releases.");
        if (!ReleaseRules.IsValid(r.Bundle)) return ctx.Fail<AppReleaseDto>(ErrorType.Validation, "Choose a complete desktop release manifest from the JobTracker toolkit.");
        var title = r.Title?.Trim() ?? string.Empty;
        if (title.Length is 0 or > 120) return ctx.Fail<AppReleaseDto>(ErrorType.Validation, "Enter a title of up to 120 characters.");
        if ((r.Notes?.Length ?? 0) > ReleaseRules.MaximumNotesLength) return ctx.Fail<AppReleaseDto>(ErrorType.Validation, "The release notes are too long.");
        var existing = store.Releases.FirstOrDefault(x => x.Bundle.Build == r.Bundle.Build);
        if ((existing?.Revision ?? 0) != r.ExpectedRevision)
            return ctx.Fail<AppReleaseDto>(ErrorType.Conflict, "This release changed elsewhere. Load its saved state before trying again.");
        if (existing?.PublishedUtc is not null && !ReleaseRules.SameBundle(existing.Bundle, r.Bundle))
            return ctx.Fail<AppReleaseDto>(ErrorType.Validation, "A release that was published keeps its packages. Choose New release for a different build.");
        if (existing is null && store.Releases.Any(x => x.Bundle.Version == r.Bundle.Version))
            return ctx.Fail<AppReleaseDto>(ErrorType.Validation, $"Version {r.Bundle.Version} already has a release.");
        var downloadBase = DownloadBase(store);
        if (r.IsPublished && downloadBase is null)
            return ctx.Fail<AppReleaseDto>(ErrorType.Validation, "Set the server's download address before publishing. You can save this release as a draft.");
        var saved = new AppReleaseDto
        {
            Bundle = r.Bundle, Revision = (existing?.Revision ?? 0) + 1, Title = title, Notes = r.Notes ?? string.Empty, IsPublished = r.IsPublished,
            PublishedUtc = r.IsPublished && existing is not { IsPublished: true } ? DateTime.UtcNow : existing?.PublishedUtc,
            DownloadBaseUrl = r.IsPublished ? downloadBase : existing?.DownloadBaseUrl
        };
        if (existing is not null) store.Releases.Remove(existing);
        store.Releases.Add(saved);
        foreach (var admin in store.Accounts.Values.Where(store.IsAdministrator))
            ctx.Push(admin.Id, new WorkspaceChangedEvent(Guid.Empty, WorkspaceChangeKind.Releases));
        return ctx.Ok(saved);
    }

    public static void MapHttp(WebApplication app) =>
        app.MapGet("/api/releases/desktop/", (HttpContext http) =>
        {
            var store = http.RequestServices.GetRequiredService<ServerStore>();
            lock (store.Sync)
                return Results.Json(new ReleaseCatalogueDto
                {
                    Releases = store.Releases.Where(x => x.IsPublished && x.DownloadBaseUrl is not null).OrderByDescending(x => x.Bundle.Build).Take(100).ToList(),
                    DownloadsConfigured = DownloadBase(store) is not null
                }, Web);
        });
}
