namespace JobTracker.Client.Core.Models.Accounts;

/// <summary>
/// Result of downloading account image content.
/// </summary>
/// <param name="Success">Whether the image content was downloaded successfully.</param>
/// <param name="Bytes">The downloaded image bytes, or null when unavailable.</param>
/// <param name="Message">Success or failure description.</param>
public sealed record AccountImageDownloadResult(bool Success, byte[]? Bytes, string Message = "");
