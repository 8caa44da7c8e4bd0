/*
 * Drives a two-tab directory of organisation members and invitations, choosing the visible grid,
 * the open-button label and the search box's accessible name from the view model's invite, access
 * and busy flags. Opening a member builds a separate details model, loads it, finds the member
 * again by account id and shows it in a record window keyed by organisation and account id. Open
 * details models are tracked so the host can refresh them live, after a reconnect or for access
 * changes, and their context-change events are re-raised through this view's own event.
 * Invitations open as a modal dialog, guarded by a flag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Windows.Organizations;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.DTOs.Accounts;
#pragma warning disable CA1515

namespace JobTracker.Client.Avalonia.Views.Organizations;

/// <summary>
/// Business-account member directory. Permission management opens elsewhere.
/// </summary>
public partial class OrganizationMembersView : UserControl
{
    /// <summary>
    /// Receives the owner window and an account id; a null result counts as success and triggers a
    /// live refresh, and a string becomes the directory's error message. It is also handed to each
    /// member details window.
    /// </summary>
    public Func<Window, Guid, Task<string?>>? OpenPermissions { get; init; }
    /// <summary>
    /// Account ids whose details are still loading, so a second open of the same member during the
    /// await does not start another load.
    /// </summary>
    private readonly HashSet<Guid> _opening = [];
    /// <summary>
    /// Details models of open member windows; each is added when its window is built and removed in
    /// that window's Closed handler.
    /// </summary>
    private readonly HashSet<OrganizationMembersViewModel> _details = [];
    /// <summary>
    /// True while the invitation dialog is showing, so a button click or row open cannot stack a
    /// second dialog.
    /// </summary>
    private bool _inviting;

    internal event Action? OrganizationContextChanged;

    /// <summary>
    /// The invitations tab is index 1, and it only counts when the model allows inviting.
    /// </summary>
    private bool ShowingInvites => DirectoryTabs.SelectedIndex == 1 && Model?.CanInviteMembers == true;

    private OrganizationMembersViewModel? Model => DataContext as OrganizationMembersViewModel;

    /// <summary>
    /// Direct AXAML instantiation remains the designer/null path.
    /// </summary>
    public OrganizationMembersView()
    {
        InitializeComponent();
        // The cast throws if a grid ever opens a row of another type.
        MembersGrid.OnOpenRow(row => OpenMemberAsync((OrganizationMemberListItemViewModel)row));
        InvitationsGrid.OnOpenRow(row => ShowInviteAsync((OrganizationInviteListItemViewModel)row));
        DirectoryTabs.SelectionChanged += (_, _) => UpdateActions();
        MembersGrid.SelectionChanged += (_, _) => UpdateActions();
        InvitationsGrid.SelectionChanged += (_, _) => UpdateActions();
        DataContextChanged += (_, _) => UpdateActions();
        // With no model, both buttons start disabled, because the `IsBusy == false` checks fail on
        // null.
        UpdateActions();
    }

    public OrganizationMembersView(
        OrganizationMembersViewModel model,
        DirectoryGridSettings? layouts = null) : this()
    {
        DataContext = model;
        if (layouts is not null)
        {
            MembersGrid.Configure(DirectoryGridKind.Members, layouts, error => model.ErrorMessage = error);
            InvitationsGrid.Configure(DirectoryGridKind.Invitations, layouts, error => model.ErrorMessage = error);
        }
        model.PropertyChanged += OnModelChanged;
        // Loading waits for the Loaded event rather than running in the constructor.
        Loaded += async (_, _) => await model.InitializeAsync();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OrganizationMembersViewModel.CanInviteMembers)
            or nameof(OrganizationMembersViewModel.CanManageAccess)
            or nameof(OrganizationMembersViewModel.IsBusy))
        {
            UpdateActions();
        }
    }

    private void UpdateActions()
    {
        OrganizationMembersViewModel? model = Model;
        // Setting SelectedIndex back to 0 raises SelectionChanged, which runs UpdateActions again
        // on the members tab.
        if (DirectoryTabs.SelectedIndex == 1 && model?.CanInviteMembers != true)
        {
            DirectoryTabs.SelectedIndex = 0;
        }

        bool invites = ShowingInvites;
        MemberList.IsVisible = !invites;
        InvitationList.IsVisible = invites;
        OpenButton.Content = invites ? "Open invitation" : "Open member";
        OpenButton.IsEnabled = (invites ? InvitationsGrid.SelectedItem : MembersGrid.SelectedItem) is not null
            && model?.IsBusy == false;
        PermissionsButton.IsVisible = !invites && model?.CanManageAccess == true;
        // Only the members selection matters, since this button is hidden on the invitations tab.
        PermissionsButton.IsEnabled = MembersGrid.SelectedItem is not null && model?.IsBusy == false;
        global::Avalonia.Automation.AutomationProperties.SetName(
            SearchBox,
            invites ? "Search invitations" : "Search members");
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (ShowingInvites
            && InvitationsGrid.SelectedItem is OrganizationInviteListItemViewModel invite)
        {
            await ShowInviteAsync(invite);
        }
        else if (!ShowingInvites && MembersGrid.SelectedItem is OrganizationMemberListItemViewModel member)
        {
            await OpenMemberAsync(member);
        }
    }

    /// <summary>Opens a focused member record without giving it live grid ownership.</summary>
    private async Task OpenMemberAsync(OrganizationMemberListItemViewModel row)
    {
        if (Model is not { CanViewMembers: true } directory
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        Guid id = row.AccountId;
        // When Activate reports an existing window, nothing new opens; `_opening.Add` returns
        // false while the same id is already loading.
        if (RecordWindows.Activate(directory.OrganizationId, "organisation.members.view", id, out _) || !_opening.Add(id))
        {
            return;
        }

        try
        {
            OrganizationMembersViewModel details = directory.CreateDetailsModel();
            await details.InitializeAsync();
            // The owner may close or this view may unload during the await; in that case no window
            // is shown.
            if (!details.CanViewMembers || !owner.IsVisible || !IsLoaded)
            {
                return;
            }

            // The member is looked up in the details model's own list, so the window never holds
            // the live grid row.
            OrganizationMemberListItemViewModel? member = details.Members
                .FirstOrDefault(m => m.AccountId == id);
            if (member is null)
            {
                // Prefers the details model's load error; if that is empty, a generic message is
                // used.
                directory.ErrorMessage = string.IsNullOrEmpty(details.ErrorMessage)
                    ? "This member is no longer available."
                    : details.ErrorMessage;
                return;
            }

            details.SelectedMember = member;
            MemberDetailsWindow window = new(details, id, OpenPermissions);
            details.OrganizationContextChanged += OnContextChanged;
            _details.Add(details);
            // On close the model is untracked and unhooked, and the directory refreshes if still
            // viewable; that refresh is not awaited.
            window.Closed += (_, _) =>
            {
                _details.Remove(details);
                details.OrganizationContextChanged -= OnContextChanged;
                if (directory.CanViewMembers)
                {
                    directory.RefreshLiveAsync();
                }
            };
            await RecordWindows.ShowAsync(owner, directory.OrganizationId, "organisation.members.view", id, window);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions above, so the id
            // never stays blocked.
            _opening.Remove(id);
        }
    }

    private void OnContextChanged() => OrganizationContextChanged?.Invoke();

    /// <summary>
    /// The set is copied first because Closed handlers can remove entries; every refresh runs at
    /// the same time and completes together.
    /// </summary>
    internal Task RefreshOpenDetailsAsync(bool reconnect) => Task.WhenAll(_details.ToArray()
        .Select(model => reconnect ? model.RefreshAfterReconnectAsync() : model.RefreshLiveAsync()));

    internal void RefreshOpenAccess()
    {
        foreach (OrganizationMembersViewModel details in _details.ToArray())
        {
            details.RefreshAccess();
        }
    }

    private async void OnPermissions(object? sender, RoutedEventArgs e)
    {
        if (OpenPermissions is null
            || Model is not { CanManageAccess: true } model
            || MembersGrid.SelectedItem is not OrganizationMemberListItemViewModel member
            || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        // A null error means the permissions change succeeded.
        string? error = await OpenPermissions(window, member.AccountId);
        if (error is null)
        {
            await model.RefreshLiveAsync();
        }
        else
        {
            model.ErrorMessage = error;
        }
    }

    private async void OnInvite(object? sender, RoutedEventArgs e) => await ShowInviteAsync();

    private async Task ShowInviteAsync(OrganizationInviteListItemViewModel? invitation = null)
    {
        if (_inviting
            || Model is not { CanInviteMembers: true, IsBusy: false } model
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        _inviting = true;
        try
        {
            // Without an invitation, the dialog opens for a new invite; otherwise the chosen
            // invitation is selected before the dialog opens.
            if (invitation is not null)
            {
                model.SelectedInvitation = invitation;
            }
            MemberInvitationWindow window = new(model, invitation is null);
            // Awaiting the modal keeps `_inviting` set until the dialog closes.
            await window.ShowDialog(owner);
        }
        finally
        {
            _inviting = false;
        }
    }
}
