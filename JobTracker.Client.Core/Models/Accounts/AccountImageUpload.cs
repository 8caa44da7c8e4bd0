namespace JobTracker.Client.Core.Models.Accounts;

/// <summary>
/// Image content and display metadata to upload for the authenticated account.
/// </summary>
/// <param name="Bytes">The ready-to-store image bytes.</param>
/// <param name="MediaType">The declared media type, such as image/png.</param>
/// <param name="FocalX">Horizontal focal point, from 0 to 100.</param>
/// <param name="FocalY">Vertical focal point, from 0 to 100.</param>
/// <param name="CropZoom">Crop zoom, from 1 to 3.</param>
public sealed record AccountImageUpload(
    byte[] Bytes,
    string MediaType,
    double FocalX,
    double FocalY,
    double CropZoom
);
