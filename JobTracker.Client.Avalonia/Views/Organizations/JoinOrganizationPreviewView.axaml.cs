using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Views.Organizations;

/// <summary>
///     The public invitation preview screen, shown inside the shared <see cref="AuthSurface" /> card. The visitor
///     enters an invitation code, previews the inviting organisation and then continues to sign in or register.
/// </summary>
public partial class JoinOrganizationPreviewView : UserControl
{
    /// <summary>
    ///     Raised when the visitor chooses to sign in, after the invitation has been confirmed in the view-model.
    /// </summary>
    public event Action? SignInRequested;

    /// <summary>
    ///     Raised when the visitor chooses to create an account with invitation intent already confirmed.
    /// </summary>
    public event Action? RegisterRequested;

    /// <summary>
    ///     Raised when the visitor cancels and wants to return to normal sign-in.
    /// </summary>
    public event Action? Cancelled;

    /// <summary>
    /// Null only when the parameterless constructor is used.
    /// </summary>
    private readonly JoinOrganizationPreviewViewModel? _viewModel;

    public JoinOrganizationPreviewView()
    {
        InitializeComponent();
    }

    public JoinOrganizationPreviewView(JoinOrganizationPreviewViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    /// <summary>
    /// async void is required to match the Click handler signature, so any exception PreviewAsync
    /// throws is raised on the UI thread rather than returned to a caller.
    /// </summary>
    private async void OnPreviewClicked(object? sender, RoutedEventArgs e)
    {
        // Without a view-model, as with the parameterless constructor, the click does nothing.
        if (_viewModel == null) return;
        // Disabling the button stops a second click from starting another preview while one is
        // still awaited; the finally block re-enables it even if PreviewAsync throws.
        PreviewButton.IsEnabled = false;
        try
        {
            await _viewModel.PreviewAsync();
        }
        finally
        {
            PreviewButton.IsEnabled = true;
        }
    }

    private void OnSignInClicked(object? sender, RoutedEventArgs e)
    {
        // The host screen listens for SignInRequested and performs the navigation.
        if (_viewModel == null) return;
        // Confirmation runs before the event so the host navigates with the invitation already
        // confirmed in the view-model.
        _viewModel.ConfirmAndContinue();
        SignInRequested?.Invoke();
    }

    private void OnRegisterClicked(object? sender, RoutedEventArgs e)
    {
        // New-account route; as with SignInRequested, the host performs the navigation.
        if (_viewModel == null) return;
        _viewModel.ConfirmAndContinue();
        RegisterRequested?.Invoke();
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke();
    }
}
