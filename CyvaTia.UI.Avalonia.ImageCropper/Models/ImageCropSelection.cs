namespace CyvaTia.UI.Avalonia.ImageCropper.Models;

/// <summary>
/// The chosen crop: the image point shown at the centre of the square frame, as fractions of the
/// image's width and height (0 to 1), and the zoom over the size that just covers the frame (1 to 3).
/// </summary>
public sealed record ImageCropSelection(double FocalX, double FocalY, double Zoom);
