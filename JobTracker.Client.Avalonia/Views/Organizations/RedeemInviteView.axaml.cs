/*
 * An Avalonia view that forwards its buttons to the host through four events. Redeem runs the view
 * model's async redeem, and only a true result raises Redeemed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Organizations;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class RedeemInviteView : UserControl
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, which is why OnRedeemClicked returns
    /// early.
    /// </summary>
    private readonly RedeemInviteViewModel _vm;
    public event Action? Redeemed;
    public event Action? Cancelled;
    public event Action? CreateInsteadRequested;
    public event Action? AccountSettingsRequested;

    public RedeemInviteView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent before DataContext is set.
    /// </summary>
    public RedeemInviteView(RedeemInviteViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
    }

    private async void OnRedeemClicked(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Disabling the button blocks a second redeem while the first awaits; the finally
        // re-enables it even if RedeemAsync throws.
        RedeemButton.IsEnabled = false;
        try
        {
            var ok = await _vm.RedeemAsync();
            if (ok) Redeemed?.Invoke();
        }
        finally
        {
            RedeemButton.IsEnabled = true;
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
    private void OnCreateInsteadClicked(object? sender, RoutedEventArgs e) => CreateInsteadRequested?.Invoke();
    private void OnAccountSettingsClicked(object? sender, RoutedEventArgs e) => AccountSettingsRequested?.Invoke();
}
