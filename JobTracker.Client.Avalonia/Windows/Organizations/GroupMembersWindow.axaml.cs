/*
 * Shows organization members for one permission group, or lets the user pick a member when no
 * group is given. The constructor wires tab, search, selection and view-model change events to
 * RefreshRows and UpdateAction. RefreshRows filters Model.Members into _people and closes the
 * window once management rights are gone or the group has vanished. With a group, the action
 * button adds or removes the selected member through the view model; without one, opening a row or
 * pressing the button closes the window with that member's AccountId as the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.DTOs.Accounts;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Windows.Organizations;

public partial class GroupMembersWindow : Window
{
    /// <summary>
    /// Row collection bound to the grid, keyed by each member's AccountId.
    /// </summary>
    private readonly WorkspaceRows<OrganizationAccessMemberViewModel, Guid> _people = new(member => member.AccountId);
    private readonly Guid? _groupId;

    private OrganizationAccessViewModel Model => (OrganizationAccessViewModel)DataContext!;
    /// <summary>
    /// Tab index 1 lists members eligible to join; any other index lists current members.
    /// </summary>
    private bool Adding => MembershipTabs.SelectedIndex == 1;

    public GroupMembersWindow()
    {
        InitializeComponent();
    }

    internal GroupMembersWindow(
        OrganizationAccessViewModel model,
        Guid? groupId,
        DirectoryGridSettings? layouts)
        : this()
    {
        DataContext = model;
        _groupId = groupId;
        People.ItemsSource = _people;
        MembershipTabs.IsVisible = groupId.HasValue;

        if (layouts is not null)
            PersonalDirectoryGrid.Configure(People, DirectoryGridKind.GroupMembers, layouts,
                error => model.ErrorMessage = error);

        if (!groupId.HasValue)
        {
            People.OnOpenRow(row =>
            {
                Close(((OrganizationAccessMemberViewModel)row).AccountId);
                return Task.CompletedTask;
            });
        }

        MembershipTabs.SelectionChanged += (_, _) => RefreshRows();
        SearchBox.TextChanged += (_, _) => RefreshRows();
        People.SelectionChanged += (_, _) => UpdateAction();
        model.PropertyChanged += OnModelChanged;
        // Detaching on close keeps later model changes from refreshing a window that is already
        // closed.
        Closed += (_, _) => model.PropertyChanged -= OnModelChanged;
        RefreshRows();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OrganizationAccessViewModel.DirectoryGroups) or
            nameof(OrganizationAccessViewModel.CanManage))
        {
            RefreshRows();
            return;
        }

        if (e.PropertyName is nameof(OrganizationAccessViewModel.IsBusy) or nameof(OrganizationAccessViewModel.IsLoading))
            UpdateAction();
    }

    private void RefreshRows()
    {
        var group = Model.Groups.FirstOrDefault(g => g.PermissionGroupId == _groupId);
        // During construction the window is not yet visible, so this returns without closing and
        // leaves the list empty.
        if (!Model.CanManage || (_groupId.HasValue && group is null))
        {
            if (IsVisible)
                Close();

            return;
        }

        Heading.Text = group?.Name ?? "Choose a member";
        Title = group is null ? "Member permissions" : $"{group.Name} members";
        var keyword = SearchBox.Text?.Trim() ?? "";
        var selected = (People.SelectedItem as OrganizationAccessMemberViewModel)?.AccountId;
        // With a group, owners are skipped and membership must differ from Adding: a member
        // already in the group with Adding false gives true == true, so it is kept.
        var rows = Model.Members
            .Where(m => group is null || !m.IsOwner && m.PermissionGroupIds.Contains(group.PermissionGroupId) == !Adding)
            .Where(m => m.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || m.Email.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || m.GroupsDisplay.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .OrderBy(m => m.DisplayName);
        _people.Refresh(rows, (Adding, keyword));
        // Restores the previous selection when that account is still listed; otherwise the
        // selection is cleared.
        People.SelectedItem = _people.FirstOrDefault(m => m.AccountId == selected);
        // A non-empty search takes priority over the tab when choosing the empty-list message.
        EmptyMessage.Text = keyword.Length > 0 ? "No matching members" :
            Adding ? "Everyone eligible is already in this group" : "No members";
        EmptyMessage.IsVisible = _people.Count == 0;
        UpdateAction();
    }

    private void UpdateAction()
    {
        MembershipAction.Content = _groupId is null ? "Open permissions" : Adding ? "Add to group" : "Remove from group";
        // Stays disabled while the model is busy or loading, so a second request cannot start
        // mid-operation.
        MembershipAction.IsEnabled = Model.CanManage && !Model.IsBusy && !Model.IsLoading && People.SelectedItem is not null;
    }

    private async void OnAction(object? sender, RoutedEventArgs e)
    {
        // Rechecks CanManage, since rights may have changed after the button was enabled.
        if (People.SelectedItem is not OrganizationAccessMemberViewModel member || !Model.CanManage)
            return;

        if (_groupId is Guid groupId)
            await Model.SetGroupMembershipAsync(member.AccountId, groupId, Adding);
        else
            Close(member.AccountId);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
