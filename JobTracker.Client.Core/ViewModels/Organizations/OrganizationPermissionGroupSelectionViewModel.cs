using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// View model for a selectable permission group.
/// </summary>
public sealed partial class OrganizationPermissionGroupSelectionViewModel : ObservableObject
{
    private readonly OrganizationPermissionGroupSummaryDto _group;
    /// <summary>
    /// Takes no arguments, so the owner must re-read every group's IsSelected to learn the current
    /// selection.
    /// </summary>
    private readonly Action _selectionChanged;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Initialises a new instance of the <see cref="OrganizationPermissionGroupSelectionViewModel"/> class.
    /// </summary>
    /// <param name="group">The group summary.</param>
    /// <param name="selectionChanged">The action run when selection changes.</param>
    public OrganizationPermissionGroupSelectionViewModel(
        OrganizationPermissionGroupSummaryDto group,
        Action selectionChanged)
    {
        _group = group;
        _selectionChanged = selectionChanged;
    }

    /// <summary>
    /// Gets the permission group identifier.
    /// </summary>
    public Guid PermissionGroupId => _group.PermissionGroupId;

    /// <summary>
    /// Gets the permission group name.
    /// </summary>
    public string Name => _group.Name;

    /// <summary>
    /// Gets the permission group description.
    /// </summary>
    public string Description => _group.Description;

    /// <summary>
    /// Runs on every change of IsSelected, including changes set from code, so the owner can
    /// recompute derived state. It does not run when the value is assigned unchanged.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}
