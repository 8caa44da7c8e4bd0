/*
 * Code-behind for a registration screen that leaves navigation to its host: the register button
 * awaits the view model's registration and, on success, raises an event carrying its
 * email-verification view model, while back raises its own event.
 */
namespace JobTracker.Client.Avalonia.Views.Auth;

using JobTracker.Client.Core.ViewModels.Auth;

using global::Avalonia.Controls;
using global::Avalonia.Interactivity;

public partial class RegisterView : UserControl
{
    /// <summary>
    /// Null when built with the parameterless constructor, and then the register click does
    /// nothing.
    /// </summary>
    private readonly RegisterViewModel? _vm;

    public RegisterView()
    {
        InitializeComponent();
    }

    public RegisterView(RegisterViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
    }

    public event Action<EmailVerificationViewModel>? EmailVerificationRequired;
    public event Action? BackRequested;

    private async void OnRegisterClicked(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Disabled during the await so repeated clicks cannot start overlapping registrations; the
        // finally re-enables it even if RegisterAsync throws.
        RegisterButton.IsEnabled = false;
        try
        {
            var success = await _vm.RegisterAsync();
            if (success)
                EmailVerificationRequired?.Invoke(_vm.EmailVerification);
        }
        finally
        {
            RegisterButton.IsEnabled = true;
        }
    }

    private void OnBackClicked(object? sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke();
    }
}
