using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Services
{
    /// <summary>
    /// Shows modal confirmation dialogs.
    /// </summary>
    public static class ConfirmationDialog
    {
        /// <summary>
        /// Displays a modal confirmation dialog.
        /// </summary>
        /// <param name="owner">Window that owns the dialog.</param>
        /// <param name="title">Dialog title.</param>
        /// <param name="message">Confirmation message.</param>
        /// <param name="confirmLabel">Label for the destructive or primary action.</param>
        /// <param name="cancelLabel">Label for the safe cancel action.</param>
        /// <returns>True when the primary action is chosen.</returns>
        public static async Task<bool> ShowAsync(Window? owner, string title, string message, string confirmLabel, string cancelLabel = "Cancel")
            => await ChooseAsync(owner, title, message, confirmLabel, cancelLabel) == ConfirmationChoice.Confirm;

        /// <summary>Displays a modal three-action confirmation dialog.</summary>
        /// <param name="owner">Window that owns the dialog.</param>
        /// <param name="title">Dialog title.</param>
        /// <param name="message">Decision message.</param>
        /// <param name="confirmLabel">Primary action label.</param>
        /// <param name="cancelLabel">Safe cancellation label.</param>
        /// <param name="additionalLabel">Distinct middle action label.</param>
        /// <returns>The selected confirmation decision.</returns>
        public static async Task<ConfirmationChoice> ChooseAsync(Window? owner, string title, string message, string confirmLabel, string cancelLabel = "Cancel", string? additionalLabel = null)
        {
            // The extra middle button needs more room, hence 510 instead of 430 pixels wide;
            // height follows the content.
            var dialog = new Window { Title = title, Width = additionalLabel is null ? 430 : 510, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.Classes.Add("document-window");
            var cancel = new Button { Content = cancelLabel, IsCancel = true };
            var confirm = new Button { Content = confirmLabel };
            // Cancel must work while offline, otherwise a read-only interface could leave the
            // dialog with no way out.
            ConnectionGuard.SetAllowOffline(cancel, true);
            // Only a confirm labelled exactly "Discard changes" is allowed offline; any other
            // confirm action stays blocked while disconnected.
            if (confirmLabel is "Discard changes")
                ConnectionGuard.SetAllowOffline(confirm, true);
            cancel.Classes.Add("secondary");
            confirm.Classes.Add("primary");
            cancel.Click += (_, _) => dialog.Close(ConfirmationChoice.Cancel);
            confirm.Click += (_, _) => dialog.Close(ConfirmationChoice.Confirm);
            // Buttons are added in the order cancel, optional middle action, confirm, so the
            // primary action sits rightmost.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
            actions.Children.Add(cancel);
            if (additionalLabel is not null)
            {
                var additional = new Button { Content = additionalLabel };
                additional.Classes.Add("secondary");
                additional.Click += (_, _) => dialog.Close(ConfirmationChoice.Additional);
                actions.Children.Add(additional);
            }
            actions.Children.Add(confirm);
            var content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 20,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    actions
                }
            };
            // The first 40-pixel row holds the custom title bar; the message and actions take the
            // second row.
            var layout = new Grid { RowDefinitions = new RowDefinitions("40,Auto") };
            layout.Children.Add(new JobTracker.Client.Avalonia.Controls.DocumentTitleBar());
            Grid.SetRow(content, 1);
            layout.Children.Add(content);
            dialog.Content = layout;
            // Closing through the window chrome returns the default value of ConfirmationChoice
            // rather than one of the button choices.
            return await dialog.ShowDialog<ConfirmationChoice>(owner);
        }
    }
}
