using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.State;

/// <summary>
/// Describes one authenticated membership that may legitimately own grid preferences.
/// </summary>
/// <remarks>Captures current stores without exposing the preference service or network state.</remarks>
public sealed class DirectoryGridSettings(
    OrganizationSessionStore organisations,
    UserSessionStore accounts,
    IPersonalPreferencesClientService service)
{
    /// <summary>
    /// Captured once at construction, so later changes to the selected organization never alter
    /// which organization this instance reads or saves for. Empty when nothing was selected, which
    /// keeps IsCurrent false.
    /// </summary>
    private readonly Guid _organisation = organisations.Selected?.OrganizationId ?? Guid.Empty;
    private readonly Guid _account = accounts.AccountId;
    private readonly Dictionary<DirectoryGridKind, SavedListPreferences<DirectoryGridLayoutDto>> _tables = [];

    /// <summary>Gets whether the captured user and organization are still selected.</summary>
    public bool IsCurrent => _organisation != Guid.Empty && organisations.Selected?.OrganizationId == _organisation && accounts.AccountId == _account;

    /// <summary>Returns or creates the owned cache and mutation lifecycle for <paramref name="table"/>.</summary>
    public SavedListPreferences<DirectoryGridLayoutDto> Get(DirectoryGridKind table) => _tables.TryGetValue(table, out SavedListPreferences<DirectoryGridLayoutDto>? value)
        ? value
        : _tables[table] = new SavedListPreferences<DirectoryGridLayoutDto>(
            async () => Project(await service.GetAsync(new GetPersonalPreferencesRequest { OrganizationId = _organisation }), table),
            async (value, expected) => Project(await service.SaveGridAsync(new SaveDirectoryGridLayoutAction { OrganizationId = _organisation, Table = table, Layout = value, ExpectedLayout = expected }), table),
            value => value.IsValid(table),
            () => IsCurrent ? this : null,
            () => Task.CompletedTask);

    /// <summary>Invalidates every cached grid preference owned by this captured context.</summary>
    public Task RefreshAsync() => Task.WhenAll(_tables.Values.Select(table => table.InvalidateAsync()));

    /// <summary>
    /// A failed call or a missing payload carries the error and message through with no data. A
    /// successful response with no layout stored for this table becomes an empty default layout
    /// rather than null.
    /// </summary>
    private static CommandResponse<DirectoryGridLayoutDto> Project(CommandResponse<PersonalPreferencesDto> result, DirectoryGridKind table) => result is not { Success: true, Data: { } value }
        ? new CommandResponse<DirectoryGridLayoutDto> { Error = result.Error, Message = result.Message }
        : CommandResponse<DirectoryGridLayoutDto>.Ok(value.DirectoryGrids.GetValueOrDefault(table) ?? new DirectoryGridLayoutDto(), null);
}

/// <summary>
/// Owns at most one identity-bound grid-settings object for application presentation.
/// </summary>
/// <remarks>Fails closed by releasing retained memory when the underlying session changes.</remarks>
internal sealed class DirectoryGridSettingsScope(
    OrganizationSessionStore organisations,
    UserSessionStore accounts,
    IPersonalPreferencesClientService service)
{
    /// <summary>
    /// Current() may be called from several callers at once. The lock ensures they all receive the
    /// same replacement instead of each building its own.
    /// </summary>
    private readonly object _gate = new();
    private DirectoryGridSettings? _current;

    /// <summary>Returns a settings instance valid for the current organization and user.</summary>
    public DirectoryGridSettings Current()
    {
        lock (_gate)
        {
            // A settings object is reused only while its captured user and organization still
            // match the stores. On any change it is replaced, and the old instance and its cached
            // tables are dropped.
            return _current?.IsCurrent == true ? _current : _current = new DirectoryGridSettings(organisations, accounts, service);
        }
    }
}
