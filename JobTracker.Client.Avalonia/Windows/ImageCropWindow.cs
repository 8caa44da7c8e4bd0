/*
 * Shows a downscaled preview of raw image bytes in a cropper so the user can choose a region.
 * Accept stores the cropper's selection in Selection and closes; Cancel closes and leaves it
 * unset. The window owns the preview bitmap and disposes it on close.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using CyvaTia.UI.Avalonia.ImageCropper.Models;

namespace JobTracker.Client.Avalonia.Windows;

public sealed partial class ImageCropWindow : Window
{
    private readonly Bitmap? _preview;

    /// <summary>
    /// Null unless Accept was clicked, so callers read it after the window closes.
    /// </summary>
    public ImageCropSelection? Selection { get; private set; }

    public ImageCropWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both sizes must be positive; the larger one picks the scaled side, so 4000x3000 decodes to
    /// 1600 wide.
    /// </summary>
    public ImageCropWindow(byte[] imageBytes, int pixelWidth, int pixelHeight) : this()
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelHeight);
        using var stream = new MemoryStream(imageBytes, writable: false);

        // The preview is decoded with its longer side capped at 1600 pixels.
        _preview = pixelWidth >= pixelHeight
            ? Bitmap.DecodeToWidth(stream, Math.Min(pixelWidth, 1600), BitmapInterpolationMode.HighQuality)
            : Bitmap.DecodeToHeight(stream, Math.Min(pixelHeight, 1600), BitmapInterpolationMode.HighQuality);
        Cropper.Source = _preview;
        Closed += OnClosed;
    }

    private void OnResetClicked(object? sender, RoutedEventArgs e) => Cropper.Reset();

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close();

    private void OnAcceptClicked(object? sender, RoutedEventArgs e)
    {
        Selection = Cropper.GetSelection();
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The bitmap stays alive while the cropper still displays it and is released only once the
        // window has closed.
        Closed -= OnClosed;
        _preview?.Dispose();
    }
}
