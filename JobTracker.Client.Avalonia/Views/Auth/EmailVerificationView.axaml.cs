/*
 * Shows an email-verification control that passes verify, resend and cancel clicks to a view
 * model, raising Verified or Cancelled only when that call reports success. Built with the
 * parameterless constructor, it has no view model and every handler returns at once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Auth;

namespace JobTracker.Client.Avalonia.Views.Auth;

public partial class EmailVerificationView : UserControl
{
    private readonly EmailVerificationViewModel? _vm;

    public event Action? Verified;
    public event Action? Cancelled;

    public EmailVerificationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the markup before the view model becomes the DataContext.
    /// </summary>
    public EmailVerificationView(EmailVerificationViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
    }

    private async void OnVerifyClicked(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;

        // Disabling the button blocks repeat verify requests during the await, and finally
        // re-enables it even if VerifyAsync throws.
        VerifyButton.IsEnabled = false;
        try
        {
            var ok = await _vm.VerifyAsync();
            if (ok) Verified?.Invoke();
        }
        finally
        {
            VerifyButton.IsEnabled = true;
        }
    }

    private async void OnResendClicked(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        await _vm.ResendAsync();
    }

    private async void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var ok = await _vm.CancelRegistrationAsync();
        if (ok) Cancelled?.Invoke();
    }
}
