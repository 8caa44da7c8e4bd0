/*
 * Avalonia dialog for composing a new organization invitation or viewing and editing an existing
 * one, bound to a shared OrganizationMembersViewModel. The constructor fixes the mode and the
 * selected invitation's id, opens the composer when creating, and subscribes to model changes.
 * UpdateForm then shows or hides controls for the current mode and closes the window once it has
 * nothing left to show. On close it unsubscribes and cancels any unfinished draft or edit, and
 * closing is refused while the model is busy.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.ViewModels.Organizations;

namespace JobTracker.Client.Avalonia.Windows.Organizations;

public partial class MemberInvitationWindow : Window
{
    /// <summary>
    /// Fixed for the window's lifetime: true means compose mode, false means view or edit mode.
    /// </summary>
    private readonly bool _creating;
    /// <summary>
    /// Id of the invitation selected when the window opened; null when nothing was selected. It is
    /// compared later to detect that the selection moved.
    /// </summary>
    private readonly Guid? _id;

    /// <summary>
    /// The cast fails unless DataContext holds this model, so members using it need the
    /// two-argument constructor.
    /// </summary>
    private OrganizationMembersViewModel Model =>
        (OrganizationMembersViewModel)DataContext!;

    public MemberInvitationWindow()
    {
        InitializeComponent();
    }

    public MemberInvitationWindow(OrganizationMembersViewModel model, bool creating)
        : this()
    {
        DataContext = model;
        _creating = creating;
        _id = model.SelectedInvitation?.OrganizationInviteId;
        Title = creating ? "Invite member" : "Invitation details";
        if (creating)
        {
            // Opens the composer before the window is shown, because once visible a closed
            // composer makes UpdateForm close the window.
            model.BeginInviteCommand.Execute(null);
        }
        GroupChoices.ItemsSource = creating
            ? model.NewInviteGroups
            : model.SelectedInviteGroups;
        UpdateForm();
        model.PropertyChanged += OnChanged;
        Opened += delegate { if (creating) InviteEmailBox.Focus(); };
        Closed += delegate
        {
            // Unsubscribing keeps the shared model from calling into a closed window.
            model.PropertyChanged -= OnChanged;
            // Leaving without sending or saving discards the draft or edit, so the shared model is
            // not left in either state.
            if (creating && model.IsInviteComposerVisible)
            {
                model.CancelInviteCommand.Execute(null);
            }
            else if (model.IsInvitationEditing)
            {
                model.CancelEditInvitationCommand.Execute(null);
            }
        };
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OrganizationMembersViewModel.IsBusy) or
            nameof(OrganizationMembersViewModel.IsInviteComposerVisible) or
            nameof(OrganizationMembersViewModel.IsInvitationEditing) or
            nameof(OrganizationMembersViewModel.SelectedInvitation) or
            nameof(OrganizationMembersViewModel.CanInviteMembers) or
            nameof(OrganizationMembersViewModel.CanManageAccess) or
            nameof(OrganizationMembersViewModel.HasNoNewInviteGroupsSelected) or
            nameof(OrganizationMembersViewModel.HasNoSelectedInviteGroups))
        {
            UpdateForm();
        }
    }

    private void UpdateForm()
    {
        // Close is posted to a later UI-thread turn and the condition is checked again then, since
        // the model may change in between.
        if (IsVisible && !Model.IsBusy && HasNothingToShow())
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible && !Model.IsBusy && HasNothingToShow())
                {
                    Close();
                }
            });
            return;
        }
        var editing = Model.IsInvitationEditing;
        var viewing = !_creating && !editing;
        // For example, not creating and not editing means viewing, which shows Resend, Edit,
        // Revoke and the read-only phone and position.
        Resend.IsVisible = Edit.IsVisible = Revoke.IsVisible =
            PhoneDisplay.IsVisible = PositionDisplay.IsVisible = viewing;
        GroupChoices.IsVisible = !viewing && Model.CanManageAccess;
        // The summary replaces the group picker in view mode, or when editing without permission
        // to manage access.
        GroupsSummary.IsVisible = viewing || (!Model.CanManageAccess && !_creating);
        // When creating without CanManageAccess, the hint always shows, using the manager message.
        GroupHint.IsVisible = !viewing && (_creating
            ? Model.HasNoNewInviteGroupsSelected || !Model.CanManageAccess
            : Model.HasNoSelectedInviteGroups);
        GroupHint.Text = Model.CanManageAccess
            ? "Without a group, this member starts with no permissions."
            : "A permissions manager can assign groups after acceptance.";
        Save.IsVisible = editing;
        Send.IsVisible = _creating;
        CloseButton.Content = viewing ? "Close" : "Cancel";
    }

    private bool HasNothingToShow()
    {
        if (!Model.CanInviteMembers) return true;
        if (!_creating)
        {
            // A different or null selection means this window's invitation is no longer the one
            // shown.
            return Model.SelectedInvitation?.OrganizationInviteId != _id;
        }
        return !Model.IsInviteComposerVisible;
    }

    private async void OnRevoke(object? sender, RoutedEventArgs e)
    {
        // These checks run again after the dialog, because the selection or permissions may change
        // while it is open.
        if (_creating || !Model.CanInviteMembers ||
            _id != Model.SelectedInvitation?.OrganizationInviteId) return;
        if (await ConfirmationDialog.ShowAsync(
            this,
            "Revoke invitation",
            "Revoke the invitation for " + Model.SelectedInvitation?.Email + "?",
            "Revoke", "Cancel") &&
            Model.CanInviteMembers &&
            _id == Model.SelectedInvitation?.OrganizationInviteId)
        {
            await Model.RevokeInvitationCommand.ExecuteAsync(null);
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        var model = DataContext as OrganizationMembersViewModel;
        // Blocks closing during an operation, but only while the user can still invite.
        if (model?.IsBusy == true && model.CanInviteMembers)
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        // In edit mode, Cancel returns to view mode instead of closing the window.
        if (Model.IsInvitationEditing)
        {
            Model.CancelEditInvitationCommand.Execute(null);
            return;
        }
        Close();
    }
}
