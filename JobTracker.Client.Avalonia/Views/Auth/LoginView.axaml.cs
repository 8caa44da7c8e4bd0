/*
 * Hosts the sign-in form and turns its outcomes into events for a host to handle. The login click
 * awaits the view model and raises either success or a request for email verification, passing the
 * verification view model along. The other buttons only raise their own events. The remember-me
 * checkbox is shown only where the platform can store tokens; otherwise a session-only note is
 * shown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.ViewModels.Auth;

namespace JobTracker.Client.Avalonia.Views.Auth;

/// <summary>
/// Login view. Raises navigation events rather than reaching up the tree to
/// find a host.
/// </summary>
public partial class LoginView : UserControl
{
   private readonly LoginViewModel? _vm;

   public event Action? LoginSucceeded;
   public event Action<EmailVerificationViewModel>? EmailVerificationRequired;
   public event Action? RegisterRequested;
   public event Action? ForgotPasswordRequested;
   public event Action? JoinOrganizationRequested;

   public LoginView()
   {
      InitializeComponent();
      RememberMeCheckBox.IsVisible = CanRemember;
      SessionOnlyNote.IsVisible = !CanRemember;
   }

   public LoginView(LoginViewModel vm) : this()
   {
      _vm = vm;

      // Forces RememberMe off when tokens can't be stored, so a value set earlier can't remain in
      // effect while its checkbox is hidden.
      if (!CanRemember)
         vm.RememberMe = false;

      DataContext = vm;
   }

   private async void OnLoginClicked(object? sender, RoutedEventArgs e)
   {
      // The parameterless constructor leaves _vm null, so the click then does nothing.
      if (_vm is null) return;

      if (await _vm.LoginAsync())
      {
         LoginSucceeded?.Invoke();
         return;
      }

      // A failed login raises an event only when the view model flags that verification is needed;
      // any other failure raises nothing.
      if (_vm.RequiresEmailVerification)
         EmailVerificationRequired?.Invoke(_vm.EmailVerification);
   }

   /// <summary>
   /// True on Windows, or on other systems when the Linux secret store reports it is available.
   /// </summary>
   private static bool CanRemember
      => OperatingSystem.IsWindows() || LinuxSecretTokenStore.IsAvailable;

   private void OnRegisterClicked(object? sender, RoutedEventArgs e) => RegisterRequested?.Invoke();
   private void OnForgotPasswordClicked(object? sender, RoutedEventArgs e) => ForgotPasswordRequested?.Invoke();
   private void OnJoinOrganizationClicked(object? sender, RoutedEventArgs e) => JoinOrganizationRequested?.Invoke();

   /// <summary>
   /// Closes only when the view's visual root is a Window; otherwise the cast gives null and
   /// nothing happens.
   /// </summary>
   private void OnCloseClicked(object? sender, RoutedEventArgs e)
      => (VisualRoot as Window)?.Close();
}
