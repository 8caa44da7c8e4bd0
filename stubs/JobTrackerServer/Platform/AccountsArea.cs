using System.Text.Json;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.Commands.Requests.Echo;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Security;

namespace JobTracker.Server;

/// <summary>The signed-in account, its device sessions and its personal preferences (held per organization).</summary>
public static class AccountsArea
{
    private const string Changed = "Your preferences changed elsewhere. They have been reloaded.";

    public static void Map(RequestRouter router)
    {
        router.On<EchoRequest, CommandResponse<string>>((r, ctx) => ctx.Ok<string>(r.Message));
        router.On<GetMyAccountDetailsRequest, CommandResponse<AccountDto>>((_, ctx) => ctx.Ok(ctx.Store.ToDto(ctx.Account)));
        router.On<UpdateMyAccountAction, CommandResponse<AccountDto>>((r, ctx) =>
        {
            var name = r.DisplayName?.Trim() ?? string.Empty;
            if (name.Length is 0 or > 200) return ctx.Fail<AccountDto>(ErrorType.Validation, "Enter a name of up to 200 characters.");
            ctx.Account.DisplayName = name;
            foreach (var org in ctx.Store.Organizations.Values.Where(o => o.Members.ContainsKey(ctx.AccountId)))
                ctx.WorkspaceChanged(org.Id, WorkspaceChangeKind.OrganizationAdministration);
            return ctx.Ok(ctx.Store.ToDto(ctx.Account));
        });
        router.On<GetMyDeviceSessionsRequest, CommandResponse<List<DeviceSessionDto>>>((_, ctx) => ctx.Ok(ctx.Store.Sessions.Values
            .Where(s => s.AccountId == ctx.AccountId && ctx.Store.SessionEndReason(s.Id) is null)
            .OrderByDescending(s => s.LastAuthenticatedUtc)
            .Select(s => new DeviceSessionDto
            {
                DeviceSessionId = s.Id, DeviceName = s.DeviceName, IsCurrent = s.Id == ctx.DeviceSessionId, IsOnline = ctx.Store.Hub.IsOnline(s.Id),
                CreatedUtc = s.CreatedUtc, LastAuthenticatedUtc = s.LastAuthenticatedUtc, ExpiresUtc = s.ExpiresUtc
            }).ToList()));
        router.On<RevokeMyDeviceSessionAction, CommandResponse>((r, ctx) =>
        {
            if (!ctx.Store.Sessions.TryGetValue(r.DeviceSessionId, out var session) || session.AccountId != ctx.AccountId || session.EndReason is not null)
                return ctx.Fail(ErrorType.NotFound, "That device session was not found.");
            ctx.Store.EndSession(ctx, session, DeviceSessionCloseReasons.Revoked);
            return ctx.Ok("The device was signed out.");
        });
        router.On<RevokeAllOtherDeviceSessionsAction, CommandResponse>((_, ctx) =>
        {
            foreach (var session in ctx.Store.Sessions.Values.Where(s => s.AccountId == ctx.AccountId && s.Id != ctx.DeviceSessionId && s.EndReason is null).ToList())
                ctx.Store.EndSession(ctx, session, DeviceSessionCloseReasons.Revoked);
            return ctx.Ok("Your other devices were signed out.");
        });

        router.On<GetPersonalPreferencesRequest, CommandResponse<PersonalPreferencesDto>>((r, ctx) =>
            ctx.IsMember(r.OrganizationId) ? ctx.Ok(ctx.Preferences(r.OrganizationId)) : NotMember(ctx));
        router.On<SavePersonalPreferencesAction, CommandResponse<PersonalPreferencesDto>>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return NotMember(ctx);
            if (r.Preferences is null || !r.Preferences.IsValid()) return ctx.Fail<PersonalPreferencesDto>(ErrorType.Validation, "Those preferences are not valid.");
            if (r.Preferences.Revision != ctx.Preferences(r.OrganizationId).Revision) return ctx.Fail<PersonalPreferencesDto>(ErrorType.Concurrency, Changed);
            return ctx.Ok(ctx.SavePreferences(r.OrganizationId, _ => r.Preferences));
        });
        router.On<CopyPersonalPreferencesAction, CommandResponse<PersonalPreferencesDto>>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId) || !ctx.IsMember(r.SourceOrganizationId)) return NotMember(ctx);
            if (r.OrganizationId == r.SourceOrganizationId) return ctx.Fail<PersonalPreferencesDto>(ErrorType.Validation, "Choose another organisation to copy from.");
            if (r.ExpectedRevision != ctx.Preferences(r.OrganizationId).Revision) return ctx.Fail<PersonalPreferencesDto>(ErrorType.Concurrency, Changed);
            var source = ctx.Preferences(r.SourceOrganizationId);
            return ctx.Ok(ctx.SavePreferences(r.OrganizationId, _ => source));
        });
        router.On<SaveWindowPlacementAction, CommandResponse<PersonalPreferencesDto>>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return NotMember(ctx);
            if (!Enum.IsDefined(r.Window) || r.Placement is null || !r.Placement.IsValid())
                return ctx.Fail<PersonalPreferencesDto>(ErrorType.Validation, "That window placement is not valid.");
            var current = ctx.Preferences(r.OrganizationId);
            if (!Same(current.WindowLayouts.GetValueOrDefault(r.Window), r.ExpectedPlacement))
                return ctx.Fail<PersonalPreferencesDto>(ErrorType.Concurrency, Changed);
            return ctx.Ok(ctx.SavePreferences(r.OrganizationId, p => p with
            {
                WindowLayouts = new Dictionary<JobTracker.Shared.Enums.Accounts.DesktopWindowKind, WindowPlacementDto>(p.WindowLayouts) { [r.Window] = r.Placement }
            }));
        });
        router.On<SaveDirectoryGridLayoutAction, CommandResponse<PersonalPreferencesDto>>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return NotMember(ctx);
            if (r.Layout is null || !r.Layout.IsValid(r.Table)) return ctx.Fail<PersonalPreferencesDto>(ErrorType.Validation, "That table layout is not valid.");
            var current = ctx.Preferences(r.OrganizationId);
            if (!Same(current.DirectoryGrids.GetValueOrDefault(r.Table) ?? new DirectoryGridLayoutDto(), r.ExpectedLayout ?? new DirectoryGridLayoutDto()))
                return ctx.Fail<PersonalPreferencesDto>(ErrorType.Concurrency, Changed);
            return ctx.Ok(ctx.SavePreferences(r.OrganizationId, p => p with
            {
                DirectoryGrids = new Dictionary<DirectoryGridKind, DirectoryGridLayoutDto>(p.DirectoryGrids) { [r.Table] = r.Layout }
            }));
        });
    }

    private static CommandResponse<PersonalPreferencesDto> NotMember(RequestContext ctx) =>
        ctx.Fail<PersonalPreferencesDto>(ErrorType.AccessDenied, "You are not a member of this organization.");

    /// <summary>Compares two stored values by their wire form (records holding arrays do not compare by value).</summary>
    internal static bool Same<T>(T? a, T? b) => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
}
