/*
 * Shows one stored permission rule and lets the user change its state through a callback supplied
 * by the owner, which performs the update. Grant and Deny act as toggles: pressing the one already
 * active resets the rule to Unset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaTia.Security.Permissions;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

public sealed partial class OrganizationStoredPermissionRuleViewModel : ObservableObject
{
    private readonly OrganizationPermissionRuleDto _rule;
    private readonly bool _canEdit;
    private readonly Func<PermissionRuleState, Task<bool>> _changeRule;

    [ObservableProperty] private bool _isBusy;

    public OrganizationStoredPermissionRuleViewModel(
        OrganizationPermissionRuleDto rule,
        bool canEdit,
        Func<PermissionRuleState, Task<bool>> changeRule)
    {
        _rule = rule;
        _canEdit = canEdit;
        _changeRule = changeRule;
    }

    public string Selector => _rule.Selector;
    public PermissionRuleState State => _rule.State;
    public bool CanEdit => _canEdit;
    public bool IsGranted => State == PermissionRuleState.Granted;
    public bool IsDenied => State == PermissionRuleState.Denied;
    /// <summary>
    /// Any state other than Granted, including Unset, is shown as Denied.
    /// </summary>
    public string StateDisplay => IsGranted ? "Allowed" : "Denied";

    [RelayCommand]
    private Task GrantAsync() => ChangeAsync(IsGranted ? PermissionRuleState.Unset : PermissionRuleState.Granted);

    [RelayCommand]
    private Task DenyAsync() => ChangeAsync(IsDenied ? PermissionRuleState.Unset : PermissionRuleState.Denied);

    [RelayCommand]
    private Task RemoveAsync() => ChangeAsync(PermissionRuleState.Unset);

    private async Task ChangeAsync(PermissionRuleState state)
    {
        // Ignores a press while a change is running, on a rule that cannot be edited, or when it
        // asks for the state already held.
        if (IsBusy || !CanEdit || state == State) return;
        IsBusy = true;
        try
        {
            await _changeRule(state);
        }
        finally
        {
            // Busy is reset even if the callback throws, and the exception still reaches the
            // command.
            IsBusy = false;
        }
    }
}
