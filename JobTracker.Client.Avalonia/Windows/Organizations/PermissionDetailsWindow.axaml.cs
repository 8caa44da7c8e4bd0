/*
 * A dialog that shows and edits the permission rules of one organization member or one permission
 * group, or creates a new group, working on a shared OrganizationAccessViewModel. The constructor
 * pins the opened record's id, resets the model's search and rule-entry state, and subscribes to
 * model changes; the Closed handler undoes those subscriptions and restores the group form fields.
 * Model changes are posted to the UI thread, where the window closes if management rights are lost
 * or the selection leaves the pinned record, and otherwise refreshes through SetLayout. Editing,
 * creating and deleting a group and managing its members all run through the model's commands.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Avalonia.Windows.Organizations;

public partial class PermissionDetailsWindow : Window
{
    private readonly DirectoryGridSettings? _layouts;
    private OrganizationAccessViewModel Model =>
        (OrganizationAccessViewModel)DataContext!;
    /// <summary>
    /// Id of the record pinned when the window opened; null while a group is being created, then
    /// set once creation succeeds.
    /// </summary>
    private Guid? _target;
    private bool _member;
    /// <summary>
    /// Stays true until CreateGroupCommand finishes with IsCreatingGroup false; while true,
    /// selection changes do not close the window.
    /// </summary>
    private bool _creating;
    /// <summary>
    /// When true, the name and description form replaces the group actions and rules.
    /// </summary>
    private bool _editingDetails;

    public PermissionDetailsWindow()
    {
        InitializeComponent();
    }

    internal PermissionDetailsWindow(
        OrganizationAccessViewModel model,
        bool member,
        bool create = false,
        DirectoryGridSettings? layouts = null)
        : this()
    {
        DataContext = model;
        _layouts = layouts;
        // The same editor receives the layout setup and the StoredRuleApplied subscription, so the
        // Closed handler detaches exactly the handler attached here.
        var editor = member ? MemberRules : GroupRules;
        if (layouts is not null)
            editor.ConfigureLayout(
                member ? DirectoryGridKind.MemberPermissions : DirectoryGridKind.GroupPermissions,
                layouts, error => model.ErrorMessage = error);
        _member = member;
        _creating = create;
        _editingDetails = create;
        // Identify the opened record rather than tracking the live selection;
        // otherwise changing one record while this window is open would update
        // or save it while the user is still inspecting another.
        _target = member
            ? model.SelectedMember?.AccountId
            : create ? null
            : model.SelectedGroup?.PermissionGroupId;
        // Clear rule entry, search, mode and messages so the window opens clean whatever an
        // earlier window left in the shared model.
        model.NewGroupRuleSelector = model.NewMemberRuleSelector = string.Empty;
        model.PermissionSearchText = string.Empty;
        model.IsAdvancedMode = false;
        model.SelectedPermissionTopic = model.PermissionTopics.FirstOrDefault();
        model.ErrorMessage = model.StatusMessage = string.Empty;
        if (create)
            model.BeginCreateGroupCommand.Execute(null);
        SetLayout();
        model.PropertyChanged += OnModelChanged;
        model.StoredRuleApplied += editor.RevealStoredRule;
        // Unsubscribing keeps the shared model from calling into a closed window, an unfinished
        // creation is abandoned, and unsaved name or description edits are replaced by the
        // selected group's stored values.
        Closed += (_, _) =>
        {
            model.PropertyChanged -= OnModelChanged;
            model.StoredRuleApplied -= editor.RevealStoredRule;
            if (model.IsCreatingGroup)
                model.CancelCreateGroupCommand.Execute(null);
            model.NewGroupRuleSelector = model.NewMemberRuleSelector = string.Empty;
            model.GroupName = model.SelectedGroup?.Name ?? string.Empty;
            model.GroupDescription = model.SelectedGroup?.Description ?? string.Empty;
        };
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored; only these can close the window or change what
        // SetLayout enables.
        if (e.PropertyName is not (nameof(OrganizationAccessViewModel.SelectedMember)
            or nameof(OrganizationAccessViewModel.SelectedGroup)
            or nameof(OrganizationAccessViewModel.CanManage)
            or nameof(OrganizationAccessViewModel.IsBusy)))
            return;
        // Posting defers the check until the current change completes; the IsVisible test skips it
        // if the window has closed meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible) return;
            var selected = _member
                ? Model.SelectedMember?.AccountId
                : Model.SelectedGroup?.PermissionGroupId;
            // Group creation intentionally has no selected target until its
            // command completes, so that transition cannot close the handoff.
            if (!Model.CanManage || (!_creating && selected != _target))
            {
                Close();
                return;
            }
            SetLayout();
        });
    }

    /// <summary>
    /// Everything is derived from _creating, _member, _editingDetails and the model. For example, a
    /// group window not editing details shows GroupActions and GroupRules and hides the form, while
    /// a member window shows MemberGroups and MemberRules.
    /// </summary>
    private void SetLayout()
    {
        Title = _creating ? "Create permission group"
            : _member ? "Member permissions" : "Group permissions";
        RecordHeading.Text = _creating ? Title
            : _member ? Model.SelectedMember?.DisplayName
            : Model.SelectedGroup?.Name;
        MemberGroups.IsVisible = _member;
        var groups = Model.SelectedMember?.GroupsDisplay;
        // Owner status takes precedence over any group list.
        MembershipSummary.Text = Model.IsSelectedMemberOwner ? "Owner has full access"
            : string.IsNullOrEmpty(groups) ? "None assigned" : groups;
        SelfWarning.IsVisible = Model.IsSelectedMemberCurrent && !Model.IsSelectedMemberOwner;
        GroupActions.IsVisible = !_member && !_editingDetails;
        GroupActions.IsEnabled = MemberGroups.IsEnabled = !Model.IsBusy;
        GroupForm.IsVisible = SaveDetails.IsVisible = _editingDetails;
        GroupRules.IsVisible = !_member && !_editingDetails;
        MemberRules.IsVisible = _member;
        GroupRules.IsEnabled = MemberRules.IsEnabled = SaveDetails.IsEnabled = !Model.IsBusy;
        SaveDetails.Content = _creating ? "Create group" : "Save changes";
        CloseButton.Content = _editingDetails ? "Cancel" : "Close";
    }

    private async void OnGroupMembers(object? sender, RoutedEventArgs e)
    {
        // Member management opens only for an existing group whose id is pinned.
        if (!_member && !_creating && Model.CanManage && !Model.IsBusy
            && _target is { } groupId)
            await new GroupMembersWindow(Model, groupId, _layouts).ShowDialog(this);
    }

    private void OnEditDetails(object? sender, RoutedEventArgs e)
    {
        _editingDetails = true;
        SetLayout();
        NameBox.Focus();
    }

    private async void OnSaveDetails(object? sender, RoutedEventArgs e)
    {
        if (Model.IsBusy || !Model.CanManage) return;
        if (_creating)
        {
            await Model.CreateGroupCommand.ExecuteAsync(null);
            // IsCreatingGroup still true means creation did not complete, so the form stays open
            // for correction.
            if (Model.IsCreatingGroup) return;
            _target = Model.SelectedGroup?.PermissionGroupId;
            _creating = false;
        }
        else
        {
            await Model.SaveGroupCommand.ExecuteAsync(null);
            // A non-empty error message keeps the form open with the edits intact.
            if (!string.IsNullOrEmpty(Model.ErrorMessage)) return;
        }
        _editingDetails = false;
        SetLayout();
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        // The finally block always runs CancelDeleteGroupCommand, so the model leaves the delete
        // state whether the user confirms, declines or the delete fails.
        Model.BeginDeleteGroupCommand.Execute(null);
        bool confirmed;
        try
        {
            confirmed = await ConfirmationDialog.ShowAsync(
                this,
                "Delete permission group",
                $"Remove {Model.SelectedGroup?.Name} from all members and pending invitations?",
                "Delete group");
            if (!confirmed) return;
            // Checked again after the dialog, because rights or the selection may have changed
            // while it was open.
            if (!Model.CanManage || _target != Model.SelectedGroup?.PermissionGroupId)
                return;
            await Model.DeleteGroupCommand.ExecuteAsync(null);
        }
        finally
        {
            Model.CancelDeleteGroupCommand.Execute(null);
        }
        // Close only on success and only if the window was not already closed by OnModelChanged.
        if (IsVisible && string.IsNullOrEmpty(Model.ErrorMessage))
            Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Any close request, including title-bar close and the Close calls above, is refused while
        // a managing operation is running.
        if (DataContext is OrganizationAccessViewModel { CanManage: true, IsBusy: true })
            e.Cancel = true;
        base.OnClosing(e);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        // While editing an existing group, this button acts as Cancel: it restores the stored name
        // and description and returns to the rules view instead of closing.
        if (_editingDetails && !_creating)
        {
            _editingDetails = false;
            Model.GroupName = Model.SelectedGroup?.Name ?? string.Empty;
            Model.GroupDescription = Model.SelectedGroup?.Description ?? string.Empty;
            SetLayout();
        }
        else Close();
    }
}
