using System;
using System.Net.Mail;

namespace JobTracker.Client.Avalonia.Services.Desktop;

public static partial class EmailShortcut
{
    /// <summary>A mailto link for one plain email address; null for an empty or unusable address.</summary>
    public static Uri? CreateUri(string? address)
    {
        var text = address?.Trim();
        if (string.IsNullOrEmpty(text) || !MailAddress.TryCreate(text, out var mail) || mail.Address != text || text.Contains(' '))
            return null;
        return Uri.TryCreate("mailto:" + mail.Address, UriKind.Absolute, out var uri) ? uri : null;
    }
}
