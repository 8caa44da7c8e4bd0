/*
 * Shows one organization member's details, bound to a shared members view model. The window closes
 * itself when the selection moves off the given account or viewing rights are lost. It reports
 * unsaved edits and busy state to its base class, and opens a permissions dialog through a
 * supplied callback.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Organizations;

namespace JobTracker.Client.Avalonia.Windows.Organizations;

public partial class MemberDetailsWindow : DraftDocumentWindow
{
    /// <summary>
    /// Takes this window as owner and the member's account id; a null result means success,
    /// otherwise it is an error message to show.
    /// </summary>
    private readonly Func<global::Avalonia.Controls.Window, Guid, Task<string?>>? _openPermissions;

    public MemberDetailsWindow()
    {
        InitializeComponent();
    }

    internal MemberDetailsWindow(
        OrganizationMembersViewModel model,
        Guid accountId,
        Func<global::Avalonia.Controls.Window, Guid, Task<string?>>? openPermissions)
        : this()
    {
        DataContext = model;
        _openPermissions = openPermissions;
        // Unsaved means an edit whose title or phone differs from the selected member, or a
        // pending transfer confirmation.
        HasUnsavedChanges = () => (model.IsMemberEditing
            && (model.MemberPositionTitle != model.SelectedMember?.PositionTitle
                || model.MemberWorkPhone != model.SelectedMember?.WorkPhone))
            || model.IsTransferConfirmationVisible;
        HasPendingOperation = () => model.IsBusy;
        model.PropertyChanged += OnModelPropertyChanged;
        // Unsubscribing on close stops the shared model from calling into a closed window.
        Closed += (_, _) => model.PropertyChanged -= OnModelPropertyChanged;

        void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not (nameof(OrganizationMembersViewModel.SelectedMember)
                or nameof(OrganizationMembersViewModel.CanViewMembers)))
                return;

            if (model.CanViewMembers
                && model.SelectedMember?.AccountId == accountId)
                return;

            // Runs later on the UI thread and checks again, because the selection may return to
            // this account first, or the window may already be hidden.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!IsVisible || (model.CanViewMembers
                    && model.SelectedMember?.AccountId == accountId))
                    return;

                CloseWithoutPrompt();
            });
        }
    }

    private async void OnPermissions(object? sender, RoutedEventArgs e)
    {
        if (_openPermissions is null
            || DataContext is not OrganizationMembersViewModel
            {
                CanManageAccess: true,
                SelectedMember: { } member
            } model)
            return;

        // A null result refreshes the model's live data; any text becomes the model's error
        // message.
        var message = await _openPermissions(this, member.AccountId);
        if (message is null)
            await model.RefreshLiveAsync();
        else
            model.ErrorMessage = message;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
