/*
 * Loads one organisation's permission groups, members and stored rules from the server and shapes
 * them into the lists, topic tabs and edit drafts that an access screen binds to. LoadAsync and
 * every successful change go through ApplySnapshot. ApplySnapshot replaces the cached snapshot,
 * rebuilds group and member rows, reselects the preferred group and member, and pushes the
 * caller's own permissions into the session. The selection change handlers then rebuild the
 * permission rows, and RefreshVisiblePermissions filters them by topic or search text. Each change
 * sends the cached snapshot revision, and a state-conflict reply triggers a fresh fetch. The busy,
 * loading and draft flags gate both user changes and the live refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaTia.Security.Permissions;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace JobTracker.Client.Core.ViewModels.Organizations;

public sealed partial class OrganizationAccessViewModel : ObservableObject
{
    /// <summary>
    /// Pseudo-topic for the stored-rule tab; it appears in PermissionTopics only while
    /// IsAdvancedMode is on.
    /// </summary>
    public const string AdvancedTopic = "Advanced";
    private readonly UserSessionStore _userSession;
    private readonly OrganizationSessionStore _organizationSession;
    private readonly IOrganizationsClientService _organizations;
    private readonly Guid _organizationId;
    /// <summary>
    /// Latest server state; its Revision is sent with every change, so nothing can be changed until
    /// the first load has set it.
    /// </summary>
    private OrganizationAccessDto? _snapshot;
    /// <summary>
    /// Holds the in-flight first load so that repeated InitializeAsync calls share it instead of
    /// starting parallel loads.
    /// </summary>
    private Task? _initialLoad;
    private bool _initialized;
    /// <summary>
    /// Last real topic the user picked, used to leave the Advanced tab when advanced mode is
    /// switched off.
    /// </summary>
    private string? _lastPermissionTopic;

    public OrganizationAccessViewModel(
        UserSessionStore userSession,
        OrganizationSessionStore organizationSession,
        IOrganizationsClientService organizations)
    {
        _userSession = userSession;
        _organizationSession = organizationSession;
        _organizations = organizations;
        // The organisation is fixed for this instance's lifetime. If none was selected at
        // construction this is Guid.Empty, and LoadAsync then reports that an organisation must be
        // chosen, because null never equals Guid.Empty.
        _organizationId = _organizationSession.Selected?.OrganizationId ?? Guid.Empty;
        Groups = [];
        Members = [];
        AdvancedGroupRules = [];
        AdvancedMemberRules = [];
        GroupPermissions = [];
        MemberPermissions = [];
        // Each visible list is given a key selector and a contents comparison; DirectoryGroups
        // below is given only a key.
        VisibleGroupPermissions = new WorkspaceRows<OrganizationPermissionEntryViewModel,
            string>(key: p => p.Key, sameContents:
                (a, b) => a.HasSameContents(b));
        VisibleMemberPermissions = new WorkspaceRows<OrganizationPermissionEntryViewModel,
            string>(key: p => p.Key, sameContents:
                (a, b) => a.HasSameContents(b));
        MemberGroupAssignments = new WorkspaceRows<OrganizationMemberGroupAssignmentViewModel, Guid>(
            key: g => g.PermissionGroupId,
            sameContents: (a, b) =>
                a.Name == b.Name
                && a.Description == b.Description
                && a.CanEdit == b.CanEdit
                && a.IsAssigned == b.IsAssigned);
        PermissionTopics = [];
        DirectoryGroups = new WorkspaceRows<OrganizationAccessGroupViewModel, Guid>(
            key: g => g.PermissionGroupId);
        VisibleAdvancedGroupRules = new WorkspaceRows<OrganizationStoredPermissionRuleViewModel,
            string>(key: r => r.Selector, sameContents:
                (a, b) => a.State == b.State && a.CanEdit == b.CanEdit);
        VisibleAdvancedMemberRules = new WorkspaceRows<OrganizationStoredPermissionRuleViewModel,
            string>(key: r => r.Selector, sameContents:
                (a, b) => a.State == b.State && a.CanEdit == b.CanEdit);
        _groupName = string.Empty;
        _groupDescription = string.Empty;
        _newGroupName = string.Empty;
        _newGroupDescription = string.Empty;
        _newGroupRuleSelector = string.Empty;
        _newMemberRuleSelector = string.Empty;
        _permissionSearchText = string.Empty;
        _directorySearch = string.Empty;
        _errorMessage = string.Empty;
        _statusMessage = string.Empty;
    }

    public ObservableCollection<OrganizationAccessGroupViewModel> Groups { get; }
    public ObservableCollection<OrganizationAccessMemberViewModel> Members { get; }
    public ObservableCollection<OrganizationStoredPermissionRuleViewModel> AdvancedGroupRules { get; }
    public ObservableCollection<OrganizationStoredPermissionRuleViewModel> AdvancedMemberRules { get; }
    public ObservableCollection<OrganizationPermissionEntryViewModel> GroupPermissions { get; }
    public ObservableCollection<OrganizationPermissionEntryViewModel> MemberPermissions { get; }
    public WorkspaceRows<OrganizationPermissionEntryViewModel, string> VisibleGroupPermissions { get; }
    public WorkspaceRows<OrganizationPermissionEntryViewModel, string> VisibleMemberPermissions { get; }
    public WorkspaceRows<OrganizationMemberGroupAssignmentViewModel, Guid>
        MemberGroupAssignments { get; }
    public ObservableCollection<string> PermissionTopics { get; }
    public WorkspaceRows<OrganizationAccessGroupViewModel, Guid> DirectoryGroups { get; }
    /// <summary>
    /// Tabs are hidden while a search is typed in normal mode, because a search spans all topics
    /// rather than the selected one.
    /// </summary>
    public bool ShowPermissionTabs => IsAdvancedMode || string.IsNullOrWhiteSpace(PermissionSearchText);
    public bool IsAdvancedTab => SelectedPermissionTopic == AdvancedTopic && IsAdvancedMode;
    public string PermissionSearchHint => IsAdvancedTab
        ? "Search saved rules"
        : "Search permissions";
    public WorkspaceRows<OrganizationStoredPermissionRuleViewModel,
        string> VisibleAdvancedGroupRules { get; }
    public WorkspaceRows<OrganizationStoredPermissionRuleViewModel,
        string> VisibleAdvancedMemberRules { get; }
    /// <summary>
    /// One form serves both creating and editing: while IsCreatingGroup is set, reads and writes go
    /// to the new-group fields, otherwise to the selected group's edit fields.
    /// </summary>
    public string FormGroupName
    {
        get => IsCreatingGroup ? NewGroupName : GroupName;
        set
        {
            if (IsCreatingGroup)
            {
                NewGroupName = value;
                return;
            }

            GroupName = value;
        }
    }

    public string FormGroupDescription
    {
        get => IsCreatingGroup ? NewGroupDescription : GroupDescription;
        set
        {
            if (IsCreatingGroup)
            {
                NewGroupDescription = value;
                return;
            }

            GroupDescription = value;
        }
    }

    public bool IsSelectedMemberOwner => SelectedMember?.IsOwner == true;
    /// <summary>
    /// True when the selected member is the signed-in account; false when no member is selected,
    /// unless the session's account id is also null.
    /// </summary>
    public bool IsSelectedMemberCurrent => SelectedMember?.AccountId == _userSession.AccountId;
    public bool HasAdvancedGroupRules => VisibleAdvancedGroupRules.Any();
    public bool HasAdvancedMemberRules => VisibleAdvancedMemberRules.Any();
    public bool HasVisibleGroupPermissions => VisibleGroupPermissions.Count > 0;
    public bool HasVisibleMemberPermissions => VisibleMemberPermissions.Count > 0;

    /// <summary>
    /// AccessChanged fires only when ApplySnapshot has stored a newer or different permission
    /// snapshot for the caller in the session.
    /// </summary>
    public event Action? AccessChanged;
    public event Action<string>? StoredRuleApplied;

    /// <summary>
    /// Returns at once once a load has succeeded, and returns the running task while a first load
    /// is in flight. If an earlier load finished without succeeding, a new one starts.
    /// </summary>
    public Task InitializeAsync()
    {
        if (_initialized) return Task.CompletedTask;

        var active = _initialLoad;
        if (active is not null && !active.IsCompleted) return _initialLoad!;

        _initialLoad = LoadAsync();
        return _initialLoad;
    }

    /// <summary>
    /// force bypasses only the already-initialized check; a refresh is still ignored while loading
    /// or busy.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync()
    {
        return LoadAsync(force: true);
    }

    /// <summary>
    /// Switches the shared form into create mode with empty fields and clears old messages.
    /// </summary>
    [RelayCommand]
    private void BeginCreateGroup()
    {
        NewGroupName = string.Empty;
        NewGroupDescription = string.Empty;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsCreatingGroup = true;
    }

    [RelayCommand]
    private void CancelCreateGroup()
    {
        IsCreatingGroup = false;
        NewGroupName = string.Empty;
        NewGroupDescription = string.Empty;
    }

    /// <summary>
    /// The group id is generated here so it can be passed as the preferred group and the new group
    /// ends up selected after the server's snapshot is applied.
    /// </summary>
    [RelayCommand]
    private async Task CreateGroupAsync()
    {
        if (!CanStartChange()) return;
        if (string.IsNullOrWhiteSpace(NewGroupName))
        {
            ErrorMessage = "Enter a name for the permission group.";
            return;
        }

        var groupId = Guid.NewGuid();
        var created = await ApplyChangeAsync(
            () => _organizations.CreatePermissionGroupAsync(
                GetOrganizationId(),
                groupId,
                NewGroupName.Trim(),
                NewGroupDescription.Trim(),
                _snapshot!.Revision),
            groupId);

        // The name and description stay in the form on failure so the user can retry.
        if (!created) return;
        IsCreatingGroup = false;
        NewGroupName = string.Empty;
        NewGroupDescription = string.Empty;
    }

    [RelayCommand]
    private async Task SaveGroupAsync()
    {
        // Saves the edit fields of the selected group and keeps that group selected afterwards.
        if (!CanStartChange() || SelectedGroup is null) return;
        if (string.IsNullOrWhiteSpace(GroupName))
        {
            ErrorMessage = "Enter a name for the permission group.";
            return;
        }

        await ApplyChangeAsync(
            () => _organizations.UpdatePermissionGroupAsync(
                GetOrganizationId(),
                SelectedGroup.PermissionGroupId,
                GroupName.Trim(),
                GroupDescription.Trim(),
                _snapshot!.Revision),
            SelectedGroup.PermissionGroupId);
    }

    /// <summary>
    /// Only shows the confirmation; DeleteGroupAsync performs the delete.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteGroup()
    {
        if (SelectedGroup is null) return;
        IsDeleteConfirmationVisible = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private void CancelDeleteGroup()
    {
        IsDeleteConfirmationVisible = false;
    }

    [RelayCommand]
    private async Task DeleteGroupAsync()
    {
        if (!CanStartChange() || SelectedGroup is null) return;
        // Ids are captured before the await because the selection can change while the request
        // runs.
        var selectedGroupId = SelectedGroup.PermissionGroupId;
        var selectedMemberId = SelectedMember?.AccountId;
        // No preferred group is passed, so ApplySnapshot falls back to the current SelectedGroup
        // id. That is the deleted group, which is absent from the new snapshot, so the first
        // remaining group is selected instead.
        var deleted = await ApplyChangeAsync(
            () => _organizations.DeletePermissionGroupAsync(
                GetOrganizationId(),
                selectedGroupId,
                _snapshot!.Revision),
            preferredMemberId: selectedMemberId);

        if (deleted) IsDeleteConfirmationVisible = false;
    }

    /// <summary>
    /// The four add-rule commands differ only in target and state, and share AddGroupRuleAsync and
    /// AddMemberRuleAsync.
    /// </summary>
    [RelayCommand]
    private Task AddGroupAllowRuleAsync()
    {
        return AddGroupRuleAsync(PermissionRuleState.Granted);
    }

    [RelayCommand]
    private Task AddGroupDenyRuleAsync()
    {
        return AddGroupRuleAsync(PermissionRuleState.Denied);
    }

    [RelayCommand]
    private Task AddMemberAllowRuleAsync()
    {
        return AddMemberRuleAsync(PermissionRuleState.Granted);
    }

    [RelayCommand]
    private Task AddMemberDenyRuleAsync()
    {
        return AddMemberRuleAsync(PermissionRuleState.Denied);
    }

    /// <summary>
    /// Case-insensitive substring test against the trimmed search; an empty search matches every
    /// selector.
    /// </summary>
    private bool RuleMatchesSearch(string selector) =>
        selector.Contains(PermissionSearchText.Trim(), StringComparison.OrdinalIgnoreCase);

    private bool DirectoryMatches(string value) => value.Contains(
        DirectorySearch.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Filters groups by name or description, passes the trimmed search with them, and raises a
    /// change for DirectoryGroups.
    /// </summary>
    private void NotifyDirectoryChanged()
    {
        DirectoryGroups.Refresh(Groups.Where(g => DirectoryMatches(g.Name)
            || DirectoryMatches(g.Description)), DirectorySearch.Trim());
        OnPropertyChanged(nameof(DirectoryGroups));
    }

    private async Task LoadAsync(bool force = false)
    {
        // Later calls while a load or change runs are dropped, not queued.
        if (IsLoading || IsBusy || _initialized && !force) return;
        // Catches an organisation switch made after this instance was created; the view model
        // never follows the new selection.
        if (_organizationSession.Selected?.OrganizationId != _organizationId)
        {
            ErrorMessage = "Choose an organisation before managing access.";
            return;
        }

        if (!CanManage) return;
        IsLoading = true;
        var requestedOrganization = _organizationSession.Selected;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            var access =
                await _organizations.GetAccessAsync(GetOrganizationId());
            // The result is discarded if the session's selection object was replaced during the
            // request, even with the same id, or if the caller lost manage rights.
            if (!ReferenceEquals(requestedOrganization, _organizationSession.Selected) || !CanManage)
                return;

            // A fetched snapshot is not applied while the user has an unsaved draft, so typed
            // edits are not overwritten; the live refresh is asked to load again later.
            if (HasOpenDraft)
            {
                RefreshLiveAsync();
                return;
            }

            if (!access.Success || access.Data is null)
            {
                ErrorMessage = GetError(access, "Organisation access could not be loaded.");
                return;
            }

            ApplySnapshot(
                access.Data,
                SelectedGroup?.PermissionGroupId,
                SelectedMember?.AccountId);
            // Set only after a snapshot has been applied, so failed loads leave InitializeAsync
            // free to retry.
            _initialized = true;
        }
        catch
        {
            ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Common path for every mutation: operation performs the server call, and on success the
    /// returned snapshot replaces the local one. preferredGroupId and preferredMemberId decide what
    /// stays selected, falling back to the current selection. Returns true only when the change was
    /// applied locally.
    /// </summary>
    private async Task<bool> ApplyChangeAsync(Func<Task<CommandResponse<OrganizationAccessDto>>>
        operation, Guid? preferredGroupId = null, Guid? preferredMemberId = null)
    {
        if (!CanStartChange()) return false;
        IsBusy = true;
        var requestedOrganization = _organizationSession.Selected;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            var result = await operation();
            // After the await, a different selected organisation or lost manage rights makes the
            // reply stale, and it is dropped without a message.
            if (_organizationSession.Selected?.OrganizationId != _organizationId || !CanManage) return false;
            if (!result.Success || result.Data is null)
            {
                // The message is taken before the conflict refetch so the user still sees why the
                // change failed after the data is reloaded.
                var message = GetError(result, "The access change could not be completed.");
                // A StateChanged error means the sent revision was outdated, so the current state
                // is fetched and shown for the user to retry against.
                if (result.Error?.Type == ErrorType.StateChanged)
                    await RefreshAfterConflictAsync();
                ErrorMessage = message;
                return false;
            }

            ApplySnapshot(result.Data, preferredGroupId ?? SelectedGroup?.PermissionGroupId,
                preferredMemberId ?? SelectedMember?.AccountId);
            StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "Access updated."
                : result.Message;
            return true;
        }
        catch
        {
            if (ReferenceEquals(requestedOrganization, _organizationSession.Selected))
                ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike LoadAsync, this applies the fetched snapshot even while a draft is open, and keeps
    /// the current selections.
    /// </summary>
    private async Task RefreshAfterConflictAsync()
    {
        var requestedOrganization = _organizationSession.Selected;
        var access = await _organizations.GetAccessAsync(GetOrganizationId());
        if (!ReferenceEquals(requestedOrganization, _organizationSession.Selected)
            || !access.Success || access.Data is null)
            return;

        ApplySnapshot(access.Data, SelectedGroup?.PermissionGroupId, SelectedMember?.AccountId);
    }

    private void ApplySnapshot(
        OrganizationAccessDto snapshot,
        Guid? preferredGroupId,
        Guid? preferredMemberId)
    {
        _snapshot = snapshot;
        // Topics are derived from each permission's key and category name, then ordered.
        var discoveredTopics = EnumeratePermissions(snapshot)
            .Select(item => OrganizationPermissionEntryViewModel.TopicFor(
                item.Permission.Key, item.Category.Name))
            .Distinct()
            .ToArray();
        // Known topics come first in this fixed order, then any others in discovery order. For
        // example, discovered Quotes, Billing and General become General, Quotes, Billing,
        // followed by Advanced in advanced mode.
        var orderedTopics = new[] { "General", "Jobs", "Customers", "Quotes", "Invoices", "Inventory", "Members" };
        var priorTopic = SelectedPermissionTopic;
        var topics = orderedTopics
            .Intersect(discoveredTopics)
            .Concat(discoveredTopics.Except(orderedTopics))
            .ToList();
        if (IsAdvancedMode) topics.Add(AdvancedTopic);

        // The collection is left untouched when the topic list is unchanged, so no clear and
        // re-add notifications are raised.
        if (!PermissionTopics.SequenceEqual(topics))
        {
            PermissionTopics.Clear();
            foreach (var topic in topics)
                PermissionTopics.Add(topic);
        }

        // The previous tab is kept if it still exists, otherwise the first tab is used.
        SelectedPermissionTopic = priorTopic is not null
            && PermissionTopics.Contains(priorTopic)
            ? priorTopic
            : PermissionTopics.FirstOrDefault();

        // Groups are rebuilt before members, because each member row looks up the names of its
        // groups in the new Groups list. A group's count is the number of members whose
        // PermissionGroupIds contain it.
        Groups.Clear();
        foreach (var group in snapshot.Groups)
            Groups.Add(new OrganizationAccessGroupViewModel(
                group,
                snapshot.Members.Count(m => m.PermissionGroupIds.Contains(group.PermissionGroupId))));

        Members.Clear();
        foreach (var member in snapshot.Members)
            Members.Add(new OrganizationAccessMemberViewModel(
                member,
                Groups
                    .Where(g => member.PermissionGroupIds.Contains(g.PermissionGroupId))
                    .Select(g => g.Name)));

        NotifyDirectoryChanged();
        // Rows are new instances. The group with the preferred id is selected if present, else the
        // first group, and the change handlers rebuild the permission rows.
        SelectedGroup = Groups.FirstOrDefault(group =>
                group.PermissionGroupId == preferredGroupId)
            ?? Groups.FirstOrDefault();
        SelectedMember = Members.FirstOrDefault(member =>
                member.AccountId == preferredMemberId)
            ?? Members.FirstOrDefault();

        // The session is updated only if the new caller snapshot is not older and actually
        // differs. For example, session revision 5 against snapshot revision 4 is skipped;
        // revision 5 with the same catalog revision and permissions is skipped; revision 6
        // replaces it and raises AccessChanged.
        var currentPermissions = _organizationSession.Selected?.PermissionSnapshot;
        var latestPermissions = snapshot.CallerPermissionSnapshot;
        if (latestPermissions is not null
            && latestPermissions.AccessRevision >= (currentPermissions?.AccessRevision ?? 0)
            && (currentPermissions is null
                || latestPermissions.AccessRevision != currentPermissions.AccessRevision
                || latestPermissions.CatalogRevision != currentPermissions.CatalogRevision
                || !latestPermissions.Permissions.SequenceEqual(currentPermissions.Permissions)))
        {
            _organizationSession.UpdateSelectedPermissionSnapshot(snapshot.CallerPermissionSnapshot);
            AccessChanged?.Invoke();
        }
    }

    /// <summary>
    /// Builds the selected group's stored rules and one row per catalogue permission. Each callback
    /// captures groupId, so it keeps targeting that group even after the selection moves.
    /// </summary>
    private void RebuildGroupPermissions()
    {
        AdvancedGroupRules.Clear();
        GroupPermissions.Clear();
        if (_snapshot is null || SelectedGroup is null)
        {
            RefreshVisiblePermissions();
            return;
        }

        var groupId = SelectedGroup.PermissionGroupId;
        foreach (var rule in SelectedGroup.Rules.OrderBy(rule => rule.Selector, StringComparer.Ordinal))
            AdvancedGroupRules.Add(new OrganizationStoredPermissionRuleViewModel(rule, true,
                state => ChangeGroupPermissionAsync(groupId, rule.Selector, state)));

        foreach (var item in EnumeratePermissions(_snapshot))
        {
            var category = item.Category;
            var permission = item.Permission;
            // Exact is the state of a rule whose selector equals the key; effective also counts
            // wildcard matches, with deny winning.
            var exact = GetExactState(SelectedGroup.Rules, permission.Key);
            var effective = GetEffectiveState(SelectedGroup.Rules, permission.Key);
            GroupPermissions.Add(new OrganizationPermissionEntryViewModel(
                permission, category.Name, exact, effective, true,
                state => ChangeGroupPermissionAsync(groupId, permission.Key, state),
                null, "Clear rule"));
        }

        RefreshVisiblePermissions();
    }

    /// <summary>
    /// Builds the selected member's direct rules, group checkboxes and per-permission rows. Owners
    /// get read-only rows that always show Granted.
    /// </summary>
    private void RebuildMemberAccess()
    {
        AdvancedMemberRules.Clear();
        MemberPermissions.Clear();
        if (_snapshot is null || SelectedMember is null)
        {
            MemberGroupAssignments.Clear();
            RefreshVisiblePermissions();
            return;
        }

        var memberId = SelectedMember.AccountId;
        var canEdit = !SelectedMember.IsOwner;
        foreach (var rule in SelectedMember.DirectRules.OrderBy(rule => rule.Selector,
            StringComparer.Ordinal))
            AdvancedMemberRules.Add(new OrganizationStoredPermissionRuleViewModel(rule,
                canEdit, state => ChangeMemberPermissionAsync(memberId, rule.Selector, state)));

        MemberGroupAssignments.Refresh(Groups.Select(group => new OrganizationMemberGroupAssignmentViewModel(
                group.PermissionGroupId,
                group.Name,
                group.Description,
                SelectedMember.PermissionGroupIds.Contains(group.PermissionGroupId),
                canEdit,
                isAssigned => SetGroupMembershipAsync(
                    memberId, group.PermissionGroupId, isAssigned))),
            memberId);
        var assignedGroups = Groups.Where(group =>
            SelectedMember.PermissionGroupIds.Contains(group.PermissionGroupId)).ToArray();

        foreach (var item in EnumeratePermissions(_snapshot))
        {
            var category = item.Category;
            var permission = item.Permission;
            var matchingRules = MatchingRules(SelectedMember.DirectRules, permission.Key).ToArray();
            // Direct rules are combined first; the result is then combined with every assigned
            // group's effective state, so a deny from any source wins.
            var direct = Combine(matchingRules.Select(rule => rule.State));
            var fromGroups = assignedGroups
                .Select(group => (
                    group.Name,
                    State: GetEffectiveState(group.Rules, permission.Key)
                ))
                .ToArray();
            var effective = SelectedMember.IsOwner
                ? PermissionRuleState.Granted
                : Combine(fromGroups.Select(group => group.State).Append(direct));
            // Sources are the groups whose state equals the final result, used only in the detail
            // text.
            var sources = fromGroups
                .Where(group => group.State == effective)
                .Select(group => group.Name);
            var effectText = effective == PermissionRuleState.Granted
                ? "Allowed"
                : "Denied";
            // Detail trace: with no direct rules and groups Sales Granted and Support Unset, the
            // result is Granted and the text reads Allowed by Sales. With a direct Denied rule
            // jobs.* matching jobs.edit, it reads Denied by jobs.*, and with a Denied rule on
            // jobs.edit itself, Denied individually.
            var detail = SelectedMember.IsOwner
                ? "Owner"
                : effective == PermissionRuleState.Unset
                    ? "Not allowed"
                    : matchingRules.FirstOrDefault(rule => rule.State == effective
                        && rule.Selector == permission.Key) is not null
                        ? $"{effectText} individually"
                        : matchingRules.FirstOrDefault(rule => rule.State == effective) is not null
                            ? $"{effectText} by {matchingRules.First(rule => rule.State == effective).Selector}"
                            : $"{effectText} by {string.Join(", ", sources)}";
            // A matching rule whose selector differs from the key cannot be removed by clearing
            // this row's exact rule, so the label says Clear rule; otherwise clearing falls back
            // to the groups.
            var actionLabel = matchingRules.Any(rule => rule.Selector != permission.Key)
                ? "Clear rule"
                : "Use groups";
            MemberPermissions.Add(new OrganizationPermissionEntryViewModel(
                permission, category.Name,
                GetExactState(SelectedMember.DirectRules, permission.Key),
                effective, canEdit,
                state => ChangeMemberPermissionAsync(
                    memberId, permission.Key, state),
                detail, actionLabel));
        }

        RefreshVisiblePermissions();
    }

    /// <summary>
    /// The selector text stays in place on any failure; it is cleared and revealed only after the
    /// server accepted the rule.
    /// </summary>
    private async Task AddGroupRuleAsync(PermissionRuleState state)
    {
        if (!CanStartChange()
            || SelectedGroup is null
            || !TryGetRuleSelector(NewGroupRuleSelector, out var selector))
            return;

        if (!await ChangeGroupPermissionAsync(SelectedGroup.PermissionGroupId, selector, state))
            return;

        NewGroupRuleSelector = string.Empty;
        RevealStoredRule(selector);
    }

    private async Task AddMemberRuleAsync(PermissionRuleState state)
    {
        // Owners cannot receive direct rules, matching the read-only rows built for them.
        if (!CanStartChange()
            || SelectedMember is null
            || SelectedMember.IsOwner
            || !TryGetRuleSelector(NewMemberRuleSelector, out var selector))
            return;

        if (!await ChangeMemberPermissionAsync(SelectedMember.AccountId, selector, state))
            return;

        NewMemberRuleSelector = string.Empty;
        RevealStoredRule(selector);
    }

    /// <summary>
    /// Acts only on the Advanced tab: it clears a search that would hide the new rule, then raises
    /// StoredRuleApplied with the selector.
    /// </summary>
    private void RevealStoredRule(string selector)
    {
        if (!IsAdvancedTab) return;
        if (!RuleMatchesSearch(selector)) PermissionSearchText = string.Empty;
        StoredRuleApplied?.Invoke(selector);
    }

    /// <summary>
    /// Keeps the changed group and the current member selected after the snapshot comes back.
    /// </summary>
    private Task<bool> ChangeGroupPermissionAsync(
        Guid groupId,
        string selector,
        PermissionRuleState state)
    {
        return ApplyChangeAsync(
            () => _organizations.SetPermissionGroupRuleAsync(
                GetOrganizationId(),
                groupId,
                selector,
                state,
                _snapshot!.Revision),
            groupId,
            SelectedMember?.AccountId);
    }

    /// <summary>
    /// Public entry for the assignment checkboxes. It rejects owners and unknown groups, and
    /// reports success without a server call when the membership already has the requested value.
    /// </summary>
    public Task<bool> SetGroupMembershipAsync(Guid memberId, Guid groupId, bool isAssigned)
    {
        var member = Members.FirstOrDefault(m => m.AccountId == memberId);
        if (!CanStartChange() || member is null || member.IsOwner
            || !Groups.Any(g => g.PermissionGroupId == groupId))
            return Task.FromResult(false);

        return member.PermissionGroupIds.Contains(groupId) == isAssigned
            ? Task.FromResult(true)
            : ApplyChangeAsync(
                () => _organizations.SetMemberPermissionGroupAsync(
                    GetOrganizationId(), memberId, groupId, isAssigned, _snapshot!.Revision),
                SelectedGroup?.PermissionGroupId,
                memberId);
    }

    private Task<bool> ChangeMemberPermissionAsync(
        Guid memberId,
        string selector,
        PermissionRuleState state)
    {
        return ApplyChangeAsync(
            () => _organizations.SetMemberPermissionRuleAsync(
                GetOrganizationId(),
                memberId,
                selector,
                state,
                _snapshot!.Revision),
            SelectedGroup?.PermissionGroupId,
            memberId);
    }

    /// <summary>
    /// Returns the parsed selector's value, not the raw text. On failure it sets the validation
    /// message and clears the status.
    /// </summary>
    private bool TryGetRuleSelector(string value,
        out string selector)
    {
        if (PermissionSelector.TryParse(value.Trim(), out var parsed))
        {
            selector = parsed.Value;
            return true;
        }

        selector = string.Empty;
        ErrorMessage = "Enter a valid permission key or wildcard.";
        StatusMessage = string.Empty;
        return false;
    }

    /// <summary>
    /// Every change needs a loaded snapshot for its revision, no running request, and manage
    /// rights.
    /// </summary>
    private bool CanStartChange()
    {
        return !(IsBusy || IsLoading || _snapshot is null || !CanManage);
    }

    /// <summary>
    /// Always the id captured at construction, never the current session selection.
    /// </summary>
    private Guid GetOrganizationId()
    {
        return _organizationId;
    }

    /// <summary>
    /// Flattens the catalogue into category and permission pairs in category order; both permission
    /// lists are built from it, so their row order matches.
    /// </summary>
    private static IEnumerable<(OrganizationPermissionCategoryDto Category,
        OrganizationPermissionDefinitionDto Permission)> EnumeratePermissions(
        OrganizationAccessDto snapshot)
    {
        return snapshot.Categories.SelectMany(category =>
            category.Permissions.Select(permission => (category, permission)));
    }

    private void RefreshVisiblePermissions()
    {
        var search = PermissionSearchText.Trim();
        // A null topic marks search mode, matching MatchesPermissionSearch, which ignores the
        // topic whenever the search is not empty.
        var topic = search.Length == 0 ? SelectedPermissionTopic : null;
        VisibleGroupPermissions.Refresh(
            GroupPermissions.Where(MatchesPermissionSearch),
            (SelectedGroup?.PermissionGroupId, topic, search));
        VisibleMemberPermissions.Refresh(
            MemberPermissions.Where(MatchesPermissionSearch),
            (SelectedMember?.AccountId, topic, search));
        // Stored rules are filtered only by search text and never by topic, since they appear on
        // the Advanced tab alone.
        VisibleAdvancedGroupRules.Refresh(
            AdvancedGroupRules.Where(r => RuleMatchesSearch(r.Selector)),
            (SelectedGroup?.PermissionGroupId, search));
        VisibleAdvancedMemberRules.Refresh(
            AdvancedMemberRules.Where(r => RuleMatchesSearch(r.Selector)),
            (SelectedMember?.AccountId, search));
        // The Has properties are computed, so changes are raised by hand after each refresh.
        OnPropertyChanged(nameof(HasVisibleGroupPermissions));
        OnPropertyChanged(nameof(HasVisibleMemberPermissions));
        OnPropertyChanged(nameof(HasAdvancedGroupRules));
        OnPropertyChanged(nameof(HasAdvancedMemberRules));
    }

    /// <summary>
    /// With no search, a row shows only on its own topic's tab; with a search, it matches by name,
    /// description, key or area across all topics.
    /// </summary>
    private bool MatchesPermissionSearch(OrganizationPermissionEntryViewModel permission)
    {
        var search = PermissionSearchText.Trim();
        if (search.Length == 0)
            return permission.Topic == SelectedPermissionTopic;

        return permission.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || permission.Description.Contains(search, StringComparison.OrdinalIgnoreCase)
            || permission.Key.Contains(search, StringComparison.OrdinalIgnoreCase)
            || permission.AreaName.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the first rule with an ordinally equal selector counts; wildcard rules are ignored
    /// here.
    /// </summary>
    private static PermissionRuleState GetExactState(
        IEnumerable<OrganizationPermissionRuleDto> rules,
        string permissionKey)
    {
        return rules.FirstOrDefault(rule => string.Equals(
                rule.Selector,
                permissionKey,
                StringComparison.Ordinal))?.State
            ?? PermissionRuleState.Unset;
    }

    private static PermissionRuleState GetEffectiveState(
        IEnumerable<OrganizationPermissionRuleDto> rules,
        string permissionKey)
    {
        return Combine(MatchingRules(rules, permissionKey).Select(rule => rule.State));
    }

    /// <summary>
    /// Rules whose stored selector fails to parse are skipped, not treated as matches.
    /// </summary>
    private static IEnumerable<OrganizationPermissionRuleDto> MatchingRules(
        IEnumerable<OrganizationPermissionRuleDto> rules,
        string permissionKey)
    {
        var key = PermissionKey.Parse(permissionKey);
        return rules.Where(rule =>
            PermissionSelector.TryParse(rule.Selector, out var selector)
            && selector.Matches(key));
    }

    /// <summary>
    /// Deny wins outright, any grant beats unset, and empty input stays unset. For example,
    /// Granted, Unset, Denied gives Denied; Unset, Granted gives Granted.
    /// </summary>
    private static PermissionRuleState Combine(
        IEnumerable<PermissionRuleState> states)
    {
        var effective = PermissionRuleState.Unset;
        foreach (var state in states)
        {
            if (state == PermissionRuleState.Denied) return state;
            if (state == PermissionRuleState.Granted) effective = state;
        }

        return effective;
    }

    /// <summary>
    /// Prefers the server's message and falls back to the given text when it is null or whitespace.
    /// </summary>
    private static string GetError(
        CommandResponse result,
        string fallback)
    {
        return !string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? result.ErrorMessage!
            : fallback;
    }

    /// <summary>
    /// Any pending form state, including a group name or description differing from the selected
    /// group, counts as a draft and blocks snapshot loads.
    /// </summary>
    private bool HasOpenDraft =>
        IsCreatingGroup
        || IsDeleteConfirmationVisible
        || GroupName != (SelectedGroup?.Name ?? string.Empty)
        || GroupDescription != (SelectedGroup?.Description ?? string.Empty)
        || !string.IsNullOrEmpty(NewGroupRuleSelector)
        || !string.IsNullOrEmpty(NewMemberRuleSelector);

    /// <summary>
    /// Requires that the session still points at this instance's organisation and that the caller's
    /// snapshot grants organisation.access.manage.
    /// </summary>
    public bool CanManage =>
        _organizationSession.Selected?.OrganizationId == _organizationId
        && (_organizationSession.Selected.PermissionSnapshot?.Can("organisation.access.manage") ==
            true);

    /// <summary>
    /// Only raises the change so bindings re-read CanManage; nothing is reloaded.
    /// </summary>
    public void RefreshAuthority() => OnPropertyChanged(nameof(CanManage));

    private LiveRefresh? _liveRefresh;

    /// <summary>
    /// The refresher is created once on first use and reused. It is given a guard that waits for
    /// rights, idleness and no draft, a forced load, and an error setter.
    /// </summary>
    public Task RefreshLiveAsync() =>
        (_liveRefresh ??= new LiveRefresh(
            () => CanManage && !IsBusy && !IsLoading && !HasOpenDraft,
            () => LoadAsync(force: true),
            () => ErrorMessage = "Access could not be updated. Check the connection.")).RequestAsync();

    /// <summary>
    /// Does nothing until RefreshLiveAsync has created the refresher; the returned task is not
    /// awaited.
    /// </summary>
    private void ResumeLiveRefresh() => _liveRefresh?.ResumeAsync();

    [ObservableProperty]
    private OrganizationAccessGroupViewModel? _selectedGroup;

    partial void OnSelectedGroupChanged(
        OrganizationAccessGroupViewModel? oldValue,
        OrganizationAccessGroupViewModel? newValue)
    {
        // Changing the group name or description resumes the live refresh. Setting them to the
        // selected group's values also clears the name and description part of the draft. Unsaved
        // edits are kept when the same group is reselected after a reload and were not saved.
        var keepEdits = oldValue is not null && newValue is not null
            && oldValue.PermissionGroupId == newValue.PermissionGroupId
            && (GroupName != oldValue.Name || GroupDescription != oldValue.Description)
            && (GroupName.Trim() != newValue.Name || GroupDescription.Trim() != newValue.Description);
        if (!keepEdits)
        {
            GroupName = newValue?.Name ?? string.Empty;
            GroupDescription = newValue?.Description ?? string.Empty;
        }
        // The rule selector draft is cleared only when the group identity changes, so a reload
        // that reselects the same group keeps it.
        if (oldValue?.PermissionGroupId != newValue?.PermissionGroupId)
            NewGroupRuleSelector = string.Empty;
        IsDeleteConfirmationVisible = false;
        // Rebuilds rows for the new selection; it also runs when a reload selects the same group
        // again.
        RebuildGroupPermissions();
    }

    [ObservableProperty]
    private OrganizationAccessMemberViewModel? _selectedMember;

    partial void OnSelectedMemberChanged(
        OrganizationAccessMemberViewModel? oldValue,
        OrganizationAccessMemberViewModel? newValue)
    {
        // As with groups, a typed member rule survives reselecting the same member after a reload.
        if (oldValue?.AccountId != newValue?.AccountId)
            NewMemberRuleSelector = string.Empty;
        RebuildMemberAccess();
        OnPropertyChanged(nameof(IsSelectedMemberOwner));
        OnPropertyChanged(nameof(IsSelectedMemberCurrent));
    }

    /// <summary>
    /// Editing these fields can end a draft, for example by typing back the saved name, so each
    /// change lets the live refresh resume.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormGroupName))]
    private string _groupName;

    partial void OnGroupNameChanged(string value)
    {
        ResumeLiveRefresh();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormGroupDescription))]
    private string _groupDescription;

    partial void OnGroupDescriptionChanged(string value)
    {
        ResumeLiveRefresh();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormGroupName))]
    private string _newGroupName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormGroupDescription))]
    private string _newGroupDescription;

    [ObservableProperty]
    private string _newGroupRuleSelector;

    partial void OnNewGroupRuleSelectorChanged(string value)
    {
        ResumeLiveRefresh();
    }

    [ObservableProperty]
    private string _newMemberRuleSelector;

    partial void OnNewMemberRuleSelectorChanged(string value)
    {
        ResumeLiveRefresh();
    }

    [ObservableProperty]
    private string _permissionSearchText;

    /// <summary>
    /// ShowPermissionTabs depends on the search text but is not declared as a dependent property,
    /// so its change is raised here.
    /// </summary>
    partial void OnPermissionSearchTextChanged(string value)
    {
        RefreshVisiblePermissions();
        OnPropertyChanged(nameof(ShowPermissionTabs));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPermissionTabs))]
    private bool _isAdvancedMode;

    /// <summary>
    /// Advanced is appended as the last tab. When advanced mode is turned off, the selection leaves
    /// Advanced before the tab is removed, returning to the remembered topic or else the first real
    /// one.
    /// </summary>
    partial void OnIsAdvancedModeChanged(bool value)
    {
        if (value)
        {
            PermissionTopics.Add(AdvancedTopic);
            return;
        }

        if (SelectedPermissionTopic == AdvancedTopic)
            SelectedPermissionTopic = _lastPermissionTopic
                is { } lastTopic && PermissionTopics.Contains(lastTopic)
                ? lastTopic
                : PermissionTopics.FirstOrDefault(topic => topic != AdvancedTopic);
        PermissionTopics.Remove(AdvancedTopic);
    }

    [ObservableProperty]
    private string _directorySearch;

    partial void OnDirectorySearchChanged(string value)
    {
        NotifyDirectoryChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdvancedTab), nameof(PermissionSearchHint))]
    private string _selectedPermissionTopic;

    /// <summary>
    /// Advanced is never remembered as the last topic.
    /// </summary>
    partial void OnSelectedPermissionTopicChanged(string? oldValue, string? newValue)
    {
        if (newValue is not null && newValue != AdvancedTopic)
            _lastPermissionTopic = newValue;

        // Switching tabs while a search is typed clears the search, and that change handler
        // refreshes the rows; otherwise the rows are refreshed directly.
        if (oldValue is null || newValue is null || PermissionSearchText.Length == 0)
            RefreshVisiblePermissions();
        else
            PermissionSearchText = string.Empty;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormGroupName), nameof(FormGroupDescription))]
    private bool _isCreatingGroup;

    /// <summary>
    /// Leaving create mode may end the draft, so the paused live refresh is allowed to resume.
    /// </summary>
    partial void OnIsCreatingGroupChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    [ObservableProperty]
    private bool _isDeleteConfirmationVisible;

    partial void OnIsDeleteConfirmationVisibleChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// A finished load or change is the point where a deferred live refresh can run.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    [ObservableProperty]
    private bool _isBusy;

    partial void OnIsBusyChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _statusMessage;
}
