/*
 * Builds a mail URI from an address and asks the host to open it, through an injected launch
 * function when one is given or otherwise through the owner's top-level launcher. When nothing
 * opens it or the launch throws, a flyout with a short message is shown at the owner instead.
 * MenuItem wraps this in a command for context menus.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;

namespace JobTracker.Client.Avalonia.Services.Desktop;

public static partial class EmailShortcut
{
    public static async Task OpenAsync(Control owner, string? address, Func<Uri, Task<bool>>? launch = null)
    {
        var uri = CreateUri(address);
        // With no usable URI there is nothing to open and no flyout is shown.
        if (uri is null)
        {
            return;
        }

        try
        {
            var launcher = TopLevel.GetTopLevel(owner)?.Launcher;
            // An injected launch function takes precedence over the launcher; with neither
            // available, opened is false and control falls through to the flyout.
            var opened = launch is not null ? await launch(uri) : launcher is not null && await launcher.LaunchUriAsync(uri);
            if (opened)
            {
                return;
            }
        }
        catch
        {
            // A host launcher can be unavailable or deny the request.
        }

        var flyout = new Flyout
        {
            Content = new TextBlock
            {
                Text = "Your email app could not be opened. Set a default email app, or copy the address.",
                MaxWidth = 320,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
            }
        };
        flyout.ShowAt(owner);
    }

    public static MenuItem MenuItem(Control owner, string? address, Func<bool> canOpen)
    {
        var item = new MenuItem { Header = "Email customer" };
        // The execute delegate checks canOpen again because the condition can change between the
        // enablement check and the click.
        item.Command = new AsyncRelayCommand(() => canOpen() ? OpenAsync(owner, address) : Task.CompletedTask,
            () => canOpen() && CreateUri(address) is not null);
        ConnectionGuard.SetAllowOffline(item, true);
        return item;
    }
}
