/*
 * Writes per-user registry keys under HKCU Software\Classes so that Windows starts this executable
 * for links of the given scheme. The open command quotes the process path, optionally adds a
 * --local-profile argument, and passes the link as "%1". Access, security and IO failures only
 * produce a trace warning.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Registers the running executable as the per-user handler for invitation links.
/// Registration is HKCU-only and idempotent, and failure is non-fatal so signed-out use still works.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsProtocolRegistration
{
    public static void EnsureRegistered(string scheme, string? localProfile)
    {
        var processPath = Environment.ProcessPath;
        // Without a known executable path nothing is written.
        if (string.IsNullOrWhiteSpace(processPath)) return;
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}", true);
            if (root is null) return;
            // The default value and an empty "URL Protocol" value mark the key as a URL protocol
            // handler.
            root.SetValue(string.Empty, "URL:JobTracker Invitation", RegistryValueKind.String);
            root.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
            using (var icon = root.CreateSubKey("DefaultIcon", true))
                icon?.SetValue(string.Empty, $"\"{processPath}\",0", RegistryValueKind.String);
            using var command = root.CreateSubKey(@"shell\open\command", true);
            // With profile "work" the command becomes the quoted executable path, then
            // "--local-profile=work", then "%1".
            var profile = string.IsNullOrWhiteSpace(localProfile) ? string.Empty : $" \"--local-profile={localProfile}\"";
            command?.SetValue(string.Empty, $"\"{processPath}\"{profile} \"%1\"", RegistryValueKind.String);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Trace.TraceWarning("JobTracker could not register its invitation link handler: " + exception.Message);
        }
    }
}
