/*
 * These records carry a picked image's bytes, media type and focal and crop values, or a failure
 * message; Cancelled has neither a selection nor a message.
 */
namespace JobTracker.Client.Avalonia.Services;

public sealed record ImageChoice(byte[] Bytes, string MediaType, double FocalX, double FocalY, double CropZoom);
public sealed record ImageChoiceResult(ImageChoice? Selection, string ErrorMessage = "")
{
    public static ImageChoiceResult Cancelled { get; } = new(null, string.Empty);

    public static ImageChoiceResult Failed(string message)
        => new(null, message);
}
