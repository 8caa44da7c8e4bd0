/*
 * Shows an organization's permission groups in a grid and opens modal dialogs to create or edit a
 * group or to open a member, all bound to the OrganizationAccessViewModel held in DataContext. The
 * grid's row-open action, the Open button and Create go through ShowGroupAsync, while Members lets
 * the user pick someone in GroupMembersWindow and continues through EditMemberAsync, and every
 * path ends in ShowAsync. ShowAsync sets the shared _opening flag while its dialog is open, and
 * the entry points return early while it is set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using JobTracker.Client.Avalonia.Windows.Organizations;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Client.Core.ViewModels.Organizations;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class OrganizationAccessView : UserControl
{
    /// <summary>
    /// True only while ShowAsync runs; cleared in its finally block.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// Null when the parameterless constructor is used, in which case the grid layout is not
    /// configured.
    /// </summary>
    private readonly DirectoryGridSettings? _layouts;
    /// <summary>
    /// If this returns true, OnMembers stops before any of its own checks or dialogs.
    /// </summary>
    internal Func<bool>? NavigateToMembers { get; init; }

    public OrganizationAccessView()
    {
        InitializeComponent();
        GroupsGrid.OnOpenRow(row => ShowGroupAsync((OrganizationAccessGroupViewModel)row));
        // Open stays disabled until a group is selected.
        GroupsGrid.SelectionChanged += (_, _) =>
            OpenPermissionsButton.IsEnabled = GroupsGrid.SelectedItem is not null;
    }

    public OrganizationAccessView(
        OrganizationAccessViewModel model,
        DirectoryGridSettings? layouts = null)
        : this()
    {
        DataContext = model;
        _layouts = layouts;
        if (layouts is not null)
            Controls.PersonalDirectoryGrid.Configure(
                GroupsGrid,
                DirectoryGridKind.PermissionGroups,
                layouts,
                error => model.ErrorMessage = error);
        // InitializeAsync runs on every Loaded event, not just the first.
        Loaded += async (_, _) => await model.InitializeAsync();
    }

    private async void OnMembers(object? sender, RoutedEventArgs e)
    {
        if (NavigateToMembers?.Invoke() == true || _opening ||
            TopLevel.GetTopLevel(this) is not Window owner ||
            DataContext is not OrganizationAccessViewModel model || !model.CanManage)
            return;
        // CanManage is checked again because the first check used state from before this reload.
        await model.InitializeAsync();
        if (!model.CanManage) return;
        // Yields the picked account id, or null when the window closes without a pick.
        var member = await new GroupMembersWindow(model, null, _layouts).ShowDialog<Guid?>(owner);
        if (member is { } id)
            await EditMemberAsync(owner, id);
    }

    private async void OnCreate(object? sender, RoutedEventArgs e) => await ShowGroupAsync(null);

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (GroupsGrid.SelectedItem is OrganizationAccessGroupViewModel g)
            await ShowGroupAsync(g);
    }

    private async Task ShowGroupAsync(OrganizationAccessGroupViewModel? group)
    {
        if (_opening || TopLevel.GetTopLevel(this) is not Window owner
            || DataContext is not OrganizationAccessViewModel model || !model.CanManage || model.IsLoading)
            return;
        // A null group means create; an existing group becomes SelectedGroup so the details window
        // shows it.
        if (group is not null)
            model.SelectedGroup = group;
        await ShowAsync(owner, model, create: group is null);
    }

    public Task<string?> EditMemberAsync(Window owner, Guid accountId)
    {
        var model = DataContext as OrganizationAccessViewModel;
        // Reports failure as a message string rather than throwing.
        return model?.CanManage == true
            ? ShowAsync(owner, model, accountId)
            : Task.FromResult<string?>("You need Manage permissions to open this member.");
    }

    // Centralizes opening the window so a member is always opened with current
    // data: refresh the roster first and open only the selected member.
    private async Task<string?> ShowAsync(
        Window owner,
        OrganizationAccessViewModel model,
        Guid? memberId = null,
        bool create = false)
    {
        if (_opening)
            return null;
        _opening = true;
        try
        {
            if (memberId is { } id)
            {
                await model.InitializeAsync();
                // One refresh is tried when the member is missing after initialization, but only
                // if the user can manage and no error is already showing.
                var member = model.Members.FirstOrDefault(m => m.AccountId == id);
                if (member is null && model.CanManage && string.IsNullOrEmpty(model.ErrorMessage))
                {
                    await model.RefreshCommand.ExecuteAsync(null);
                    member = model.Members.FirstOrDefault(m => m.AccountId == id);
                }
                if (member is null || !model.CanManage)
                {
                    // Keeps an existing error message rather than replacing it.
                    if (string.IsNullOrEmpty(model.ErrorMessage))
                        model.ErrorMessage = "This member's permissions could not be loaded.";
                    return model.ErrorMessage;
                }
                model.SelectedMember = member;
            }

            var window = new PermissionDetailsWindow(model, memberId is not null, create, _layouts);
            var screen = owner.Screens.ScreenFromWindow(owner);
            if (screen is not null)
            {
                // Working area is in device pixels, so divide by scaling: 2560 px at 2.0 allows at
                // most 1280 units wide.
                window.Width = Math.Min(window.Width, screen.WorkingArea.Width / screen.Scaling);
                window.Height = Math.Min(window.Height, screen.WorkingArea.Height / screen.Scaling);
            }
            await window.ShowDialog(owner);
            // Null tells EditMemberAsync callers the dialog opened without error.
            return null;
        }
        finally
        {
            _opening = false;
        }
    }
}
