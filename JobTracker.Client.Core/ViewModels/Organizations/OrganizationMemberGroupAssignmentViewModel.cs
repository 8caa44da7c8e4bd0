/*
 * Shows one permission-group row for a member, with fixed assignment state and a toggle command
 * that calls back to the owner to assign or remove the group. The command does nothing when the
 * row can't be edited or a change is already running, and IsBusy is cleared even if the callback
 * throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// Presents one available organisation permission group and whether it is assigned to the selected member.
/// </summary>
public sealed partial class OrganizationMemberGroupAssignmentViewModel : ObservableObject
{
    /// <summary>
    /// Receives the requested new state: true to assign, false to remove.
    /// </summary>
    private readonly Func<bool, Task<bool>> changeAssignment;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Creates a group assignment row.
    /// </summary>
    public OrganizationMemberGroupAssignmentViewModel(
        Guid permissionGroupId,
        string name,
        string description,
        bool isAssigned,
        bool canEdit,
        Func<bool, Task<bool>> changeAssignment)
    {
        this.changeAssignment = changeAssignment;
        PermissionGroupId = permissionGroupId;
        Name = name;
        Description = description;
        IsAssigned = isAssigned;
        CanEdit = canEdit;
    }

    public Guid PermissionGroupId { get; }
    public string Name { get; }
    public string Description { get; }
    public bool IsAssigned { get; }
    public bool CanEdit { get; }
    public string StatusText => IsAssigned ? "Assigned" : "Not assigned";
    public string ActionText => IsAssigned ? "Remove" : "Assign";

    [RelayCommand]
    private async Task ToggleAsync()
    {
        if (IsBusy || !CanEdit)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Requests the opposite of the state the row was built with.
            await changeAssignment(!IsAssigned);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
