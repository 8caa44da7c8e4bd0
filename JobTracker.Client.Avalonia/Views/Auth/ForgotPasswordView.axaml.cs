/*
 * Wires a password recovery screen's buttons to a view model's request-code, verify-code and
 * reset-password steps, and raises a back event for the host to handle. Each step handler disables
 * its own button during the awaited call and re-enables it in finally, so an exception cannot
 * leave the button disabled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Auth;

namespace JobTracker.Client.Avalonia.Views.Auth
{
    public partial class ForgotPasswordView : UserControl
    {
        public event Action? BackRequested;
        /// <summary>
        /// Stays null under the parameterless constructor, so every step handler returns early.
        /// </summary>
        private readonly PasswordRecoveryViewModel? _vm;

        public ForgotPasswordView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the named buttons exist before the view model
        /// is attached.
        /// </summary>
        public ForgotPasswordView(PasswordRecoveryViewModel vm) : this()
        {
            _vm = vm;
            DataContext = vm;
        }

        private async void OnRequestCodeClicked(object? sender, RoutedEventArgs e)
        {
            if (_vm is null) return;
            RequestCodeButton.IsEnabled = false;
            try { await _vm.RequestCodeAsync(); }
            finally { RequestCodeButton.IsEnabled = true; }
        }

        private async void OnVerifyCodeClicked(object? sender, RoutedEventArgs e)
        {
            if (_vm is null) return;
            VerifyCodeButton.IsEnabled = false;
            try { await _vm.VerifyCodeAsync(); }
            finally { VerifyCodeButton.IsEnabled = true; }
        }

        private async void OnResetPasswordClicked(object? sender, RoutedEventArgs e)
        {
            if (_vm is null) return;
            ResetPasswordButton.IsEnabled = false;
            try { await _vm.ResetPasswordAsync(); }
            finally { ResetPasswordButton.IsEnabled = true; }
        }

        private void OnBackClicked(object? sender, RoutedEventArgs e)
        {
            // With no subscriber the click does nothing; the host decides where back leads.
            BackRequested?.Invoke();
        }
    }
}
