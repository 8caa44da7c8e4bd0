using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using JobTracker.Client.Avalonia.Windows;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Lets the user pick an image file and frame it in the image crop window; the chosen framing is
/// sent with the original bytes as a focal point and zoom.
/// </summary>
public sealed class AvaloniaImagePicker
{
    private static readonly FilePickerFileType Images = new("Images")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"],
        MimeTypes = ["image/png", "image/jpeg", "image/webp"]
    };

    /// <summary>
    /// A whole image (a document logo, printed as it is) skips the framing step and is centred at
    /// zoom 1. A dismissed picker or crop window gives <see cref="ImageChoiceResult.Cancelled"/>.
    /// The focal point is sent from 0 to 100, as the upload records say; the cropper gives fractions.
    /// </summary>
    public async Task<ImageChoiceResult> ChooseAsync(Control owner, string title, bool wholeImage = false)
    {
        if (TopLevel.GetTopLevel(owner) is not { } topLevel)
            return ImageChoiceResult.Failed("The image picker is not available.");
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [Images]
        });
        if (files.Count == 0)
            return ImageChoiceResult.Cancelled;

        byte[] bytes;
        PixelSize size;
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            bytes = memory.ToArray();
            using var decoded = new Bitmap(new MemoryStream(bytes, writable: false));
            size = decoded.PixelSize;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return ImageChoiceResult.Failed("The file could not be read as a PNG, JPEG or WebP image.");
        }

        var mediaType = MediaType(bytes);
        if (wholeImage)
            return new ImageChoiceResult(new ImageChoice(bytes, mediaType, 50, 50, 1));

        var crop = new ImageCropWindow(bytes, size.Width, size.Height);
        if (topLevel is Window window)
            await crop.ShowDialog(window);
        else
        {
            var closed = new TaskCompletionSource();
            crop.Closed += (_, _) => closed.TrySetResult();
            crop.Show();
            await closed.Task;
        }

        return crop.Selection is { } selection
            ? new ImageChoiceResult(new ImageChoice(bytes, mediaType, selection.FocalX * 100, selection.FocalY * 100, selection.Zoom))
            : ImageChoiceResult.Cancelled;
    }

    /// <summary>The media type from the file's signature, so a renamed file is still sent as what it is.</summary>
    private static string MediaType(byte[] bytes)
        => bytes is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png"
            : bytes is [0xFF, 0xD8, ..] ? "image/jpeg"
            : bytes.Length > 12 && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P' ? "image/webp"
            : "application/octet-stream";
}
