using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.ViewModels.Accounts;

/// <summary>
/// Presents one authenticated device session for the active account.
/// </summary>
public sealed class DeviceSessionViewModel
{
    /// <summary>
    /// Gets the stable device session identifier.
    /// </summary>
    public Guid DeviceSessionId { get; }

    /// <summary>
    /// Gets the device display name.
    /// </summary>
    public string DeviceName { get; }

    /// <summary>
    /// Gets a value indicating whether this row represents the current client session.
    /// </summary>
    public bool IsCurrent { get; }

    /// <summary>
    /// Gets a value indicating whether the device session is currently connected.
    /// </summary>
    public bool IsOnline { get; }

    /// <summary>
    /// Gets a value indicating whether this row is eligible for remote logout.
    /// </summary>
    public bool CanRemove => !IsCurrent;

    /// <summary>
    /// Gets the last authenticated API activity presentation.
    /// </summary>
    public string ActivityDisplay { get; }

    /// <summary>
    /// Gets the device session creation presentation.
    /// </summary>
    public string CreatedDisplay { get; }

    /// <summary>
    /// Gets the session expiry presentation.
    /// </summary>
    public string ExpiryDisplay { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceSessionViewModel"/> class.
    /// </summary>
    public DeviceSessionViewModel(DeviceSessionDto session)
    {
        // Throws before any property is assigned, so no partially built row exists.
        ArgumentNullException.ThrowIfNull(session);

        DeviceSessionId = session.DeviceSessionId;
        // A null, empty or whitespace-only name falls back to a fixed label so the row never
        // renders blank.
        DeviceName = string.IsNullOrWhiteSpace(session.DeviceName) ? "Unknown device" : session.DeviceName;
        IsCurrent = session.IsCurrent;
        IsOnline = session.IsOnline;
        // An online session shows no timestamp at all, so LastAuthenticatedUtc is only formatted
        // for offline rows.
        ActivityDisplay = session.IsOnline ? "Online now" : "Last authenticated " + FormatLocal(session.LastAuthenticatedUtc);
        CreatedDisplay = "First signed in " + FormatLocal(session.CreatedUtc);
        ExpiryDisplay = "Session expires " + FormatLocal(session.ExpiresUtc);
    }

    private static string FormatLocal(DateTime utc)
    {
        // ToLocalTime treats a value of Unspecified kind as UTC and leaves a Local one unchanged,
        // so the DTO's kind decides the shift. For example, 14:05 UTC shown at UTC+2 reads "4:05
        // PM"; cultures without AM/PM designators give an empty "tt".
        return utc.ToLocalTime().ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }
}
