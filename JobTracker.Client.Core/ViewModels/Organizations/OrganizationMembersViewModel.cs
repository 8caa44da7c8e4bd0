/*
 * Drives an organisation's members and pending invitations screen: it loads one snapshot from the
 * organisations service and turns it into list rows, filtered views and permission-group
 * checklists, then runs invite, edit, remove, leave and ownership-transfer commands against that
 * organisation. Every command sets IsBusy, calls the service, and on success reloads through
 * LoadAsync with allowWhileBusy so the reload runs inside the command's own busy window. Editing
 * and confirmation flags count as an open draft; while one is open, background reloads are
 * discarded so typed entries survive. After a reconnect with a draft open, a review flag withdraws
 * every permission except viewing until a successful reload clears it. Most Can/Has properties are
 * computed, so each state change raises their notifications by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;
using System.Collections.ObjectModel;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;

namespace JobTracker.Client.Core.ViewModels.Organizations;

public sealed partial class OrganizationMembersViewModel(
    UserSessionStore userSession,
    OrganizationSessionStore organizationSession,
    IOrganizationsClientService organizations) : ObservableObject
{
    /// <summary>
    /// Set only after a successful load, so a failed first load leaves InitializeAsync free to
    /// retry.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Captured once at construction; with no organisation selected it is Guid.Empty, which never
    /// matches a null selection, so LoadAsync and HasPermission then refuse to act.
    /// </summary>
    private readonly Guid _organizationId = organizationSession.Selected?.OrganizationId ?? Guid.Empty;

    public ObservableCollection<OrganizationMemberListItemViewModel> Members { get; } = [];
    /// <summary>
    /// Filtered view of Members keyed by account id; RefreshVisibleItems feeds it the rows matching
    /// the current search text.
    /// </summary>
    public WorkspaceRows<OrganizationMemberListItemViewModel, Guid> VisibleMembers { get; } = new(member => member.AccountId);
    public ObservableCollection<OrganizationInviteListItemViewModel> Invitations { get; } = [];
    public WorkspaceRows<OrganizationInviteListItemViewModel, Guid> VisibleInvitations { get; } = new(invite => invite.OrganizationInviteId);
    /// <summary>
    /// Three separate checklists built from the same assignable groups: one for a new invite, one
    /// for editing the selected invite, one for the outgoing owner's groups after a transfer.
    /// </summary>
    public ObservableCollection<OrganizationPermissionGroupSelectionViewModel> NewInviteGroups { get; } = [];
    public ObservableCollection<OrganizationPermissionGroupSelectionViewModel> SelectedInviteGroups { get; } = [];
    public ObservableCollection<OrganizationPermissionGroupSelectionViewModel> OutgoingOwnerGroups { get; } = [];

    [ObservableProperty] private OrganizationMemberListItemViewModel? _selectedMember;
    [ObservableProperty] private OrganizationInviteListItemViewModel? _selectedInvitation;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _memberPositionTitle = string.Empty;
    [ObservableProperty] private string _memberWorkPhone = string.Empty;
    [ObservableProperty] private string _inviteEmail = string.Empty;
    [ObservableProperty] private string _invitePositionTitle = string.Empty;
    [ObservableProperty] private string _inviteWorkPhone = string.Empty;
    [ObservableProperty] private string _selectedInvitePositionTitle = string.Empty;
    [ObservableProperty] private string _selectedInviteWorkPhone = string.Empty;
    [ObservableProperty] private bool _isMemberEditing;
    [ObservableProperty] private bool _isInvitationEditing;
    [ObservableProperty] private bool _isInviteComposerVisible;
    [ObservableProperty] private bool _isRemoveConfirmationVisible;
    [ObservableProperty] private bool _isLeaveConfirmationVisible;
    [ObservableProperty] private bool _isTransferConfirmationVisible;
    [ObservableProperty] private string _transferCurrentPassword = string.Empty;
    [ObservableProperty] private string _transferOrganizationName = string.Empty;
    [ObservableProperty] private bool _leaveAfterTransfer;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Shown for any exception thrown while calling the service, whatever its cause.
    /// </summary>
    private const string ConnectionError = "JobTracker could not reach the server. Check the connection and try again.";
    /// <summary>
    /// Created lazily by RefreshLiveAsync and nudged by ResumeLiveRefresh whenever a draft closes
    /// or busy ends.
    /// </summary>
    private LiveRefresh? _liveRefresh;
    /// <summary>
    /// Set by RefreshAfterReconnectAsync when a draft was open at reconnect; cleared only by a
    /// successful LoadAsync.
    /// </summary>
    private bool _needsReconnectReview;

    public string OrganizationName => organizationSession.Selected?.Name ?? "Organisation";
    public Guid OrganizationId => _organizationId;

    public bool CanViewMembers => HasPermission("organisation.members.view");
    /// <summary>
    /// Builds a separate instance over the same stores and service; it captures whichever
    /// organisation is selected at that moment.
    /// </summary>
    public OrganizationMembersViewModel CreateDetailsModel() => new(userSession, organizationSession, organizations);

    public bool CanInviteMembers => HasPermission("organisation.members.invite");
    public bool CanManageMembers => HasPermission("organisation.members.manage");
    public bool CanManageAccess => HasPermission("organisation.access.manage");
    public bool IsCurrentAccountOwner => organizationSession.Selected?.IsOwner == true;
    public bool HasMembers => VisibleMembers.Count > 0;
    public bool HasInvitations => VisibleInvitations.Count > 0;
    public bool HasSelectedMember => SelectedMember is not null;
    public bool HasSelectedInvitation => SelectedInvitation is not null;
    public bool ShowSelectedInvitation => HasSelectedInvitation && !IsInviteComposerVisible;
    public bool IsSelectedMemberCurrent => SelectedMember?.AccountId == userSession.AccountId;
    public bool CanEditSelectedPosition => SelectedMember is not null && CanManageMembers;
    /// <summary>
    /// A member without manage rights may still edit their own work phone, but not their position
    /// title.
    /// </summary>
    public bool CanEditSelectedWorkPhone => !_needsReconnectReview && SelectedMember is not null && (CanManageMembers || IsSelectedMemberCurrent);
    public bool CanEditSelectedMember => CanEditSelectedPosition || CanEditSelectedWorkPhone;
    public bool CanSaveSelectedMember => IsMemberEditing && CanEditSelectedMember;
    public bool CanEditSelectedInvitation => SelectedInvitation is not null && CanInviteMembers;
    public bool CanSaveSelectedInvitation => IsInvitationEditing && CanEditSelectedInvitation;
    /// <summary>
    /// Owners and the current account can never be removed from here, even by a manager.
    /// </summary>
    public bool CanRemoveSelectedMember => SelectedMember is { IsOwner: false } && !IsSelectedMemberCurrent && CanManageMembers;
    public bool CanLeaveOrganization => !_needsReconnectReview && !IsCurrentAccountOwner;
    public bool CanLeaveSelectedMembership => IsSelectedMemberCurrent && CanLeaveOrganization;
    /// <summary>
    /// Only the current owner can offer ownership, and only to another non-owner member.
    /// </summary>
    public bool CanTransferToSelectedMember => !_needsReconnectReview && IsCurrentAccountOwner && SelectedMember is { IsOwner: false } && !IsSelectedMemberCurrent;
    public bool HasSelectedMemberActions => CanRemoveSelectedMember || CanLeaveSelectedMembership || CanTransferToSelectedMember;
    /// <summary>
    /// True only when groups exist, access management is allowed and none is ticked; with three
    /// groups all unticked it is true, with zero groups it is false.
    /// </summary>
    public bool HasNoNewInviteGroupsSelected => CanManageAccess && NewInviteGroups.Count > 0 && NewInviteGroups.All(group => !group.IsSelected);
    public bool HasNoSelectedInviteGroups => CanManageAccess && SelectedInviteGroups.Count > 0 && SelectedInviteGroups.All(group => !group.IsSelected);
    /// <summary>
    /// Leaving after transfer makes the outgoing groups irrelevant, so no warning is raised then.
    /// </summary>
    public bool HasNoOutgoingOwnerGroups => !LeaveAfterTransfer && OutgoingOwnerGroups.Count > 0 && OutgoingOwnerGroups.All(group => !group.IsSelected);
    /// <summary>
    /// Counts the full lists, not the search-filtered views, so the totals stay fixed while
    /// searching.
    /// </summary>
    public string MemberCountDisplay => Members.Count == 1 ? "1 active member" : $"{Members.Count} active members";
    public string InvitationCountDisplay => Invitations.Count == 1 ? "1 pending invitation" : $"{Invitations.Count} pending invitations";

    public event Action? OrganizationContextChanged;

    /// <summary>
    /// Loads once; later calls do nothing until a load has failed, since _initialized stays false
    /// then.
    /// </summary>
    public Task InitializeAsync() => _initialized ? Task.CompletedTask : LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync(force: true);

    /// <summary>
    /// Shared by the three editing flags: notifies the dependent Can/Show property, then lets a
    /// deferred live refresh continue.
    /// </summary>
    private void DraftStateChanged(string property)
    {
        OnPropertyChanged(property);
        ResumeLiveRefresh();
    }

    /// <summary>
    /// preferred ids override the current selection when reapplying the list; allowWhileBusy lets a
    /// command that already holds IsBusy reload and also skips the open-draft guard.
    /// </summary>
    private async Task LoadAsync(bool force = false, Guid? preferredMemberId = null, Guid? preferredInviteId = null, bool allowWhileBusy = false)
    {
        // Skips when another operation is busy, when the session now shows a different
        // organisation than the one captured, or when already loaded and not forced.
        if ((IsBusy && !allowWhileBusy)
            || organizationSession.Selected?.OrganizationId != _organizationId
            || (_initialized && !force))
        {
            return;
        }

        var scope = organizationSession.Selected;
        var previousMemberId = preferredMemberId ?? SelectedMember?.AccountId;
        var previousInviteId = preferredInviteId ?? SelectedInvitation?.OrganizationInviteId;
        // Only a load that set IsBusy itself clears it; when called from a command, that command's
        // finally block releases it.
        var ownsBusyState = !IsBusy;
        if (ownsBusyState) IsBusy = true;
        // Clears messages before the call, which is why commands set StatusMessage only after this
        // reload returns.
        ClearMessages();
        try
        {
            var result = await organizations.GetMembersAsync(GetOrganizationId());
            // Compares the session object by reference, so a result is dropped if the selection
            // object was replaced during the await, even for the same organisation.
            if (!ReferenceEquals(scope, organizationSession.Selected)) return;
            // A draft opened while loading would be overwritten by Apply, so the result is dropped
            // and a live refresh is requested instead.
            if (!allowWhileBusy && HasOpenDraft)
            {
                _ = RefreshLiveAsync();
                return;
            }
            if (!result.Success || result.Data is null)
            {
                ErrorMessage = GetError(result, "Members could not be loaded.");
                return;
            }

            Apply(result.Data, previousMemberId, previousInviteId);
            // A fresh snapshot ends reconnect review, restoring permissions; RefreshAccess then
            // republishes every permission-based property.
            _needsReconnectReview = false;
            RefreshAccess();
            _initialized = true;
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            if (ownsBusyState) IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds every collection from scratch, then reselects by id because the row objects are all
    /// new.
    /// </summary>
    private void Apply(OrganizationMembersDto snapshot, Guid? preferredMemberId, Guid? preferredInviteId)
    {
        Members.Clear();
        foreach (var member in snapshot.Members) Members.Add(new OrganizationMemberListItemViewModel(GetOrganizationId(), member));

        Invitations.Clear();
        foreach (var invitation in snapshot.Invitations) Invitations.Add(new OrganizationInviteListItemViewModel(invitation));

        // All three checklists are rebuilt here, so any ticks in them are lost on each reload.
        RebuildGroupSelections(NewInviteGroups, snapshot.AssignablePermissionGroups);
        RebuildGroupSelections(SelectedInviteGroups, snapshot.AssignablePermissionGroups);
        RebuildGroupSelections(OutgoingOwnerGroups, snapshot.AssignablePermissionGroups);
        RefreshVisibleItems();

        // Falls back to the first row when the preferred id is null or gone; with an empty list
        // the selection becomes null.
        SelectedMember = Members.FirstOrDefault(member => member.AccountId == preferredMemberId) ?? Members.FirstOrDefault();
        SelectedInvitation = Invitations.FirstOrDefault(invite => invite.OrganizationInviteId == preferredInviteId) ?? Invitations.FirstOrDefault();
        OnPropertyChanged(nameof(MemberCountDisplay));
        OnPropertyChanged(nameof(InvitationCountDisplay));
    }

    private void RebuildGroupSelections(ObservableCollection<OrganizationPermissionGroupSelectionViewModel> target, IEnumerable<OrganizationPermissionGroupSummaryDto> groups)
    {
        target.Clear();
        foreach (var group in groups)
        {
            // Each row gets the same callback, which raises all three empty-selection warnings
            // because one callback serves every list.
            target.Add(new OrganizationPermissionGroupSelectionViewModel(group, () =>
            {
                OnPropertyChanged(nameof(HasNoNewInviteGroupsSelected));
                OnPropertyChanged(nameof(HasNoSelectedInviteGroups));
                OnPropertyChanged(nameof(HasNoOutgoingOwnerGroups));
            }));
        }
    }

    private void RefreshVisibleItems()
    {
        // Trimmed query matched case-insensitively; an empty query keeps every row, and "  ann "
        // matches a display name of "Joanne".
        var query = SearchText.Trim();
        VisibleMembers.Refresh(
            Members.Where(member => query.Length == 0
                || member.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || member.Email.Contains(query, StringComparison.OrdinalIgnoreCase)
                || member.PositionTitle.Contains(query, StringComparison.OrdinalIgnoreCase)
                || member.PermissionGroupsDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)),
            query);
        VisibleInvitations.Refresh(
            Invitations.Where(invitation => query.Length == 0
                || invitation.Email.Contains(query, StringComparison.OrdinalIgnoreCase)
                || invitation.PositionTitle.Contains(query, StringComparison.OrdinalIgnoreCase)
                || invitation.PermissionGroupsDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)),
            query);
        OnPropertyChanged(nameof(HasMembers));
        OnPropertyChanged(nameof(HasInvitations));
    }

    /// <summary>
    /// Republishes every computed property that depends on the selected member, after the selection
    /// or permissions change.
    /// </summary>
    private void RefreshSelectedMemberState()
    {
        OnPropertyChanged(nameof(IsSelectedMemberCurrent));
        OnPropertyChanged(nameof(CanEditSelectedPosition));
        OnPropertyChanged(nameof(CanEditSelectedWorkPhone));
        OnPropertyChanged(nameof(CanEditSelectedMember));
        OnPropertyChanged(nameof(CanSaveSelectedMember));
        OnPropertyChanged(nameof(CanRemoveSelectedMember));
        OnPropertyChanged(nameof(CanLeaveSelectedMembership));
        OnPropertyChanged(nameof(CanTransferToSelectedMember));
        OnPropertyChanged(nameof(HasSelectedMemberActions));
    }

    /// <summary>
    /// During reconnect review only the view permission survives; any permission also requires the
    /// session to still show the captured organisation and its snapshot to grant it.
    /// </summary>
    private bool HasPermission(string permission)
        => (!_needsReconnectReview || permission == "organisation.members.view")
            && organizationSession.Selected?.OrganizationId == _organizationId
            && organizationSession.Selected.PermissionSnapshot?.Can(permission) == true;
    private Guid GetOrganizationId() => _organizationId;
    /// <summary>
    /// Returns the ids of ticked groups only; an empty list yields an empty array.
    /// </summary>
    private static Guid[] SelectedIds(IEnumerable<OrganizationPermissionGroupSelectionViewModel> groups)
        => groups.Where(group => group.IsSelected).Select(group => group.PermissionGroupId).ToArray();

    /// <summary>
    /// Ticks exactly the listed ids; an empty sequence unticks everything and ids not in the list
    /// are ignored.
    /// </summary>
    private static void SetSelections(IEnumerable<OrganizationPermissionGroupSelectionViewModel> groups, IEnumerable<Guid> selectedIds)
    {
        var selected = selectedIds.ToHashSet();
        foreach (var group in groups) group.IsSelected = selected.Contains(group.PermissionGroupId);
    }

    private void ClearMessages()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Used after leaving or transferring, when this membership view may no longer apply; a failed
    /// session initialisation resets the session before subscribers are told.
    /// </summary>
    private async Task RefreshOrganizationContextAsync()
    {
        if (!await organizationSession.InitializeAsync()) organizationSession.Reset();
        OrganizationContextChanged?.Invoke();
    }

    /// <summary>
    /// Blank or whitespace input becomes null and other text is trimmed: "  " gives null, " Lead "
    /// gives "Lead".
    /// </summary>
    private static string? NullIfWhiteSpace(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Prefers the server's message and uses the fallback only when that message is null or blank.
    /// </summary>
    private static string GetError(CommandResponse result, string fallback)
        => string.IsNullOrWhiteSpace(result.ErrorMessage) ? fallback : result.ErrorMessage;

    [RelayCommand]
    private void BeginInvite()
    {
        if (!CanInviteMembers) return;
        // Leaves selected-invite editing and clears the composer fields so a new invite starts
        // empty.
        IsInvitationEditing = false; InviteEmail = InvitePositionTitle = InviteWorkPhone = string.Empty;
        SetSelections(NewInviteGroups, []); IsInviteComposerVisible = true; ClearMessages();
    }

    [RelayCommand]
    private void CancelInvite()
    {
        IsInviteComposerVisible = false; ClearMessages(); InviteEmail = InvitePositionTitle = InviteWorkPhone = string.Empty;
    }

    [RelayCommand]
    private async Task SendInviteAsync()
    {
        if (IsBusy || !CanInviteMembers || organizationSession.Selected is null) return;
        if (string.IsNullOrWhiteSpace(InviteEmail))
        {
            ErrorMessage = "Enter the person's email address.";
            return;
        }

        IsBusy = true;
        ClearMessages();
        try
        {
            // Group ids are sent only with access-management rights; otherwise an empty array is
            // sent.
            var result = await organizations.InviteMemberAsync(GetOrganizationId(), InviteEmail.Trim(), NullIfWhiteSpace(InvitePositionTitle), NullIfWhiteSpace(InviteWorkPhone), CanManageAccess ? SelectedIds(NewInviteGroups) : []);
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "The invitation could not be sent.");
                return;
            }

            // The composer is closed before reloading, then StatusMessage is set after the reload
            // because LoadAsync clears messages.
            IsInviteComposerVisible = false;
            InviteEmail = InvitePositionTitle = InviteWorkPhone = string.Empty;
            await LoadAsync(force: true, allowWhileBusy: true);
            StatusMessage = "Invitation sent.";
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BeginEditInvitation()
    {
        // Copies the selected invite's current values into the edit fields and ticks its existing
        // groups.
        if (!CanEditSelectedInvitation || SelectedInvitation is null) return;
        SelectedInvitePositionTitle = SelectedInvitation.PositionTitle;
        SelectedInviteWorkPhone = SelectedInvitation.WorkPhone;
        SetSelections(SelectedInviteGroups, SelectedInvitation.PermissionGroups.Select(group => group.PermissionGroupId));
        IsInvitationEditing = true;
        ClearMessages();
    }

    /// <summary>
    /// Restores the fields and ticks from the selected invite, or empties them if nothing is
    /// selected.
    /// </summary>
    [RelayCommand]
    private void CancelEditInvitation()
    {
        SelectedInvitePositionTitle = SelectedInvitation?.PositionTitle ?? string.Empty;
        SelectedInviteWorkPhone = SelectedInvitation?.WorkPhone ?? string.Empty;
        SetSelections(SelectedInviteGroups, SelectedInvitation?.PermissionGroups.Select(group => group.PermissionGroupId) ?? []);
        IsInvitationEditing = false;
        ClearMessages();
    }

    [RelayCommand]
    private async Task SaveInvitationAsync()
    {
        if (IsBusy || SelectedInvitation is null || !CanSaveSelectedInvitation) return;
        IsBusy = true; ClearMessages();
        // Captured before the await so the reload can reselect the same invitation.
        var inviteId = SelectedInvitation.OrganizationInviteId;
        try
        {
            // Passes null for groups rather than an empty array when access management is not
            // allowed, unlike SendInviteAsync.
            var result = await organizations.UpdateInviteAsync(GetOrganizationId(), inviteId, NullIfWhiteSpace(SelectedInvitePositionTitle), NullIfWhiteSpace(SelectedInviteWorkPhone), CanManageAccess ? SelectedIds(SelectedInviteGroups) : null);
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "The invitation could not be updated.");
                return;
            }

            // Editing stays on through the reload; allowWhileBusy bypasses the draft guard, and
            // the flag is cleared afterwards.
            await LoadAsync(force: true, preferredInviteId: inviteId, allowWhileBusy: true);
            IsInvitationEditing = false;
            StatusMessage = "Invitation updated.";
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResendInvitationAsync()
    {
        if (IsBusy || SelectedInvitation is null || !CanInviteMembers) return;
        IsBusy = true;
        ClearMessages();
        try
        {
            // Only the invitation id is sent; the reload then shows the server's updated
            // invitation list.
            var result = await organizations.ResendInviteAsync(GetOrganizationId(), SelectedInvitation.OrganizationInviteId);
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "The invitation could not be sent again.");
                return;
            }

            await LoadAsync(force: true, allowWhileBusy: true);
            StatusMessage = "A fresh invitation was sent.";
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RevokeInvitationAsync()
    {
        if (IsBusy || SelectedInvitation is null || !CanInviteMembers) return;
        IsBusy = true;
        ClearMessages();
        try
        {
            // On success the reload drops the revoked invitation and selects the first remaining
            // one.
            var result = await organizations.RevokeInviteAsync(GetOrganizationId(), SelectedInvitation.OrganizationInviteId);
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "The invitation could not be revoked.");
                return;
            }

            await LoadAsync(force: true, allowWhileBusy: true);
            StatusMessage = "Invitation revoked.";
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// With no draft open this is just a live refresh; with one open it enters review mode,
    /// withdraws edit permissions and keeps the entries so the user can cancel and reopen them.
    /// </summary>
    public async Task RefreshAfterReconnectAsync()
    {
        _needsReconnectReview = HasOpenDraft;
        if (_needsReconnectReview)
        {
            ErrorMessage = "Connection restored. Your entries are still here. Cancel this edit or confirmation, then reopen it against the current member details.";
            RefreshAccess();
        }
        await RefreshLiveAsync();
    }

    /// <summary>
    /// Any of these flags means unsaved input or a pending confirmation that a reload must not
    /// disturb.
    /// </summary>
    private bool HasOpenDraft => IsMemberEditing
        || IsInvitationEditing
        || IsInviteComposerVisible
        || IsRemoveConfirmationVisible
        || IsLeaveConfirmationVisible
        || IsTransferConfirmationVisible;

    /// <summary>
    /// The first delegate allows a refresh only with view permission, no busy operation and no open
    /// draft; the second forces a reload; the third reports the connection error.
    /// </summary>
    public Task RefreshLiveAsync()
        => (_liveRefresh ??= new LiveRefresh(() => HasPermission("organisation.members.view") && !IsBusy && !HasOpenDraft, () => LoadAsync(force: true), () => ErrorMessage = ConnectionError)).RequestAsync();

    /// <summary>
    /// The returned task is not awaited; resuming is fire-and-forget.
    /// </summary>
    private void ResumeLiveRefresh()
    {
        _liveRefresh?.ResumeAsync();
    }

    /// <summary>
    /// Public so the host can republish permissions after the session's permission snapshot
    /// changes.
    /// </summary>
    public void RefreshAccess()
    {
        OnPropertyChanged(nameof(CanViewMembers));
        OnPropertyChanged(nameof(CanInviteMembers));
        OnPropertyChanged(nameof(CanManageMembers));
        OnPropertyChanged(nameof(CanManageAccess));
        OnPropertyChanged(nameof(IsCurrentAccountOwner));
        OnPropertyChanged(nameof(CanLeaveOrganization));
        OnPropertyChanged(nameof(CanEditSelectedInvitation));
        OnPropertyChanged(nameof(CanSaveSelectedInvitation));
        RefreshSelectedMemberState();
    }

    [RelayCommand]
    private void BeginEditMember()
    {
        // Closes the remove and transfer confirmations so only one member draft is open; the leave
        // confirmation is left as it is.
        if (!CanEditSelectedMember || SelectedMember is null) return;
        MemberPositionTitle = SelectedMember.PositionTitle;
        MemberWorkPhone = SelectedMember.WorkPhone;
        IsRemoveConfirmationVisible = false;
        IsTransferConfirmationVisible = false;
        IsMemberEditing = true;
        ClearMessages();
    }

    [RelayCommand]
    private void CancelEditMember()
    {
        // Restores the fields from the selected member, or empties them if nothing is selected.
        MemberPositionTitle = SelectedMember?.PositionTitle ?? string.Empty;
        MemberWorkPhone = SelectedMember?.WorkPhone ?? string.Empty;
        IsMemberEditing = false;
        ClearMessages();
    }

    [RelayCommand]
    private async Task SaveMemberAsync()
    {
        if (IsBusy || SelectedMember is null || !CanSaveSelectedMember) return;
        IsBusy = true;
        ClearMessages();
        // Captured before the await so the reload reselects this member.
        var selectedAccountId = SelectedMember.AccountId;
        try
        {
            // Managers update title and phone for any member; others can only reach here for their
            // own record and send the phone alone.
            var result = CanManageMembers
                ? await organizations.UpdateMemberAsync(GetOrganizationId(), selectedAccountId, NullIfWhiteSpace(MemberPositionTitle), NullIfWhiteSpace(MemberWorkPhone))
                : await organizations.UpdateMyMemberAsync(GetOrganizationId(), NullIfWhiteSpace(MemberWorkPhone));
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "The member details could not be updated.");
                return;
            }

            // Editing stays on through the reload and is cleared afterwards, as the reload itself
            // resets selection state.
            await LoadAsync(force: true, preferredMemberId: selectedAccountId, allowWhileBusy: true);
            IsMemberEditing = false;
            StatusMessage = "Member details updated.";
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BeginRemoveMember()
    {
        // Only opens the confirmation; RemoveMemberAsync rechecks the same rule before calling the
        // service.
        if (!CanRemoveSelectedMember) return;
        IsRemoveConfirmationVisible = true;
        ClearMessages();
    }

    [RelayCommand]
    private void CancelRemoveMember() => IsRemoveConfirmationVisible = false;

    [RelayCommand]
    private async Task RemoveMemberAsync()
    {
        if (IsBusy || !CanRemoveSelectedMember || SelectedMember is null) return;
        IsBusy = true;
        ClearMessages();
        try
        {
            // Uses the selected member at the moment of confirmation; the reload then selects the
            // first remaining member.
            var result = await organizations.RemoveMemberAsync(GetOrganizationId(), SelectedMember.AccountId);
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "The member could not be removed.");
                return;
            }

            IsRemoveConfirmationVisible = false;
            await LoadAsync(force: true, allowWhileBusy: true);
            StatusMessage = "Member removed.";
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BeginLeaveOrganization()
    {
        // Owners cannot leave, so this confirmation is not offered to them.
        if (!CanLeaveOrganization) return;
        IsLeaveConfirmationVisible = true;
        ClearMessages();
    }

    [RelayCommand]
    private void CancelLeaveOrganization() => IsLeaveConfirmationVisible = false;

    [RelayCommand]
    private async Task LeaveOrganizationAsync()
    {
        if (IsBusy || !CanLeaveOrganization) return;
        IsBusy = true;
        ClearMessages();
        try
        {
            // On success there is no reload, because this account is no longer a member; the
            // session context is refreshed instead.
            var result = await organizations.LeaveOrganizationAsync(GetOrganizationId());
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "You could not leave this organisation.");
                return;
            }

            await RefreshOrganizationContextAsync();
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BeginTransferOwnership()
    {
        // Clears password, typed name and outgoing groups so each confirmation starts blank.
        if (!CanTransferToSelectedMember) return;
        TransferCurrentPassword = TransferOrganizationName = string.Empty;
        LeaveAfterTransfer = false;
        SetSelections(OutgoingOwnerGroups, []);
        IsTransferConfirmationVisible = true;
        ClearMessages();
    }

    [RelayCommand]
    private void CancelTransferOwnership()
    {
        IsTransferConfirmationVisible = false;
        TransferCurrentPassword = TransferOrganizationName = string.Empty;
    }

    [RelayCommand]
    private async Task TransferOwnershipAsync()
    {
        if (IsBusy || !CanTransferToSelectedMember || SelectedMember is null) return;
        // Checked with IsNullOrEmpty, so a whitespace-only password passes this check.
        if (string.IsNullOrEmpty(TransferCurrentPassword))
        {
            ErrorMessage = "Enter your current password.";
            return;
        }

        // The trimmed typed name must match exactly with case: for "North Depot", " North Depot "
        // passes and "north depot" fails.
        if (!string.Equals(TransferOrganizationName.Trim(), OrganizationName, StringComparison.Ordinal))
        {
            ErrorMessage = $"Type {OrganizationName} exactly to confirm the transfer.";
            return;
        }

        IsBusy = true;
        ClearMessages();
        try
        {
            // Leaving after transfer sends an empty group list; otherwise the ticked outgoing
            // groups are sent.
            var result = await organizations.TransferOwnershipAsync(GetOrganizationId(), SelectedMember.AccountId, TransferCurrentPassword, TransferOrganizationName.Trim(), LeaveAfterTransfer, LeaveAfterTransfer ? [] : SelectedIds(OutgoingOwnerGroups));
            if (!result.Success)
            {
                ErrorMessage = GetError(result, "Ownership could not be transferred.");
                return;
            }

            // Cleared only on success; after a failure the password stays so the user can retry.
            TransferCurrentPassword = string.Empty;
            await RefreshOrganizationContextAsync();
        }
        catch
        {
            ErrorMessage = ConnectionError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A new selection discards any member draft and refills the edit fields from the new row.
    /// </summary>
    partial void OnSelectedMemberChanged(OrganizationMemberListItemViewModel? value)
    {
        MemberPositionTitle = value?.PositionTitle ?? string.Empty;
        MemberWorkPhone = value?.WorkPhone ?? string.Empty;
        IsMemberEditing = false;
        IsRemoveConfirmationVisible = false;
        IsTransferConfirmationVisible = false;
        RefreshSelectedMemberState();
        OnPropertyChanged(nameof(HasSelectedMember));
    }

    /// <summary>
    /// A new selection discards any invitation edit and reloads the fields and ticks from the new
    /// invitation.
    /// </summary>
    partial void OnSelectedInvitationChanged(OrganizationInviteListItemViewModel? value)
    {
        SelectedInvitePositionTitle = value?.PositionTitle ?? string.Empty;
        SelectedInviteWorkPhone = value?.WorkPhone ?? string.Empty;
        IsInvitationEditing = false;
        SetSelections(SelectedInviteGroups, value?.PermissionGroups.Select(group => group.PermissionGroupId) ?? []);
        OnPropertyChanged(nameof(HasSelectedInvitation));
        OnPropertyChanged(nameof(CanEditSelectedInvitation));
        OnPropertyChanged(nameof(CanSaveSelectedInvitation));
        OnPropertyChanged(nameof(ShowSelectedInvitation));
    }

    /// <summary>
    /// Filtering runs on every keystroke against the in-memory lists, without calling the service.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshVisibleItems();

    partial void OnIsMemberEditingChanged(bool value) => DraftStateChanged(nameof(CanSaveSelectedMember));

    partial void OnIsInvitationEditingChanged(bool value) => DraftStateChanged(nameof(CanSaveSelectedInvitation));

    partial void OnIsInviteComposerVisibleChanged(bool value) => DraftStateChanged(nameof(ShowSelectedInvitation));

    /// <summary>
    /// Closing a confirmation may end the last open draft, so a deferred live refresh is resumed.
    /// </summary>
    partial void OnIsRemoveConfirmationVisibleChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    partial void OnIsLeaveConfirmationVisibleChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    partial void OnIsTransferConfirmationVisibleChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }

    /// <summary>
    /// Ticks are cleared when leaving is chosen because they will not be sent.
    /// </summary>
    partial void OnLeaveAfterTransferChanged(bool value)
    {
        if (value) SetSelections(OutgoingOwnerGroups, []);
        OnPropertyChanged(nameof(HasNoOutgoingOwnerGroups));
    }

    /// <summary>
    /// Live refresh refuses to run while busy, so it is resumed once the operation ends.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        if (!value) ResumeLiveRefresh();
    }
}
