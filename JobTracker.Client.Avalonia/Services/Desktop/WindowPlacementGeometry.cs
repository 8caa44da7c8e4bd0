using Avalonia;
using Avalonia.Platform;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Avalonia.Services.Desktop;

/// <summary>
/// Reconciles persisted window geometry with the monitors that are actually available.
/// </summary>
public static class WindowPlacementGeometry
{
    /// <summary>
    /// Selects a monitor and returns a size/position that fits within its working area.
    /// </summary>
    /// <param name="saved">The persisted placement.</param>
    /// <param name="screens">The current monitor list.</param>
    /// <param name="fallback">The primary or first monitor.</param>
    /// <param name="minimum">The minimum desired content size in device-independent units.</param>
    /// <param name="frame">System borders around the content in physical pixels.</param>
    /// <returns>The restored placement.</returns>
    public static Placement Fit(
        WindowPlacementDto saved,
        IReadOnlyList<Screen> screens,
        Screen fallback,
        Size minimum,
        Size frame)
    {
        var previous = new PixelRect(
            saved.ScreenX,
            saved.ScreenY,
            saved.ScreenWidth,
            saved.ScreenHeight);
        // An exact working-area match wins; otherwise the monitor overlapping the old area most is
        // used, and fallback only when nothing overlaps, so a removed monitor never places the
        // window off-screen.
        var screen = screens.FirstOrDefault(item => item.WorkingArea == previous)
            ?? screens.OrderByDescending(item => IntersectionArea(previous, item.WorkingArea))
                .FirstOrDefault(item => IntersectionArea(previous, item.WorkingArea) > 0)
            ?? fallback;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // Working area is in physical pixels while sizes are device-independent, so divide by
        // scale before subtracting the frame.
        var maxWidth = area.Width / scale - frame.Width;
        var maxHeight = area.Height / scale - frame.Height;
        // The saved size is raised to the minimum, then capped to the monitor, and never drops
        // below 1 even if the frame exceeds the area.
        var width = Math.Max(1d, Math.Min(Math.Max(minimum.Width, saved.Width), maxWidth));
        var height = Math.Max(1d, Math.Min(Math.Max(minimum.Height, saved.Height), maxHeight));
        var physicalWidth = (width + frame.Width) * scale;
        var physicalHeight = (height + frame.Height) * scale;
        // Left and Top are fractions of the free space, so a window as large as the area gets zero
        // range and sits at the area origin.
        var horizontalRange = Math.Max(0d, area.Width - physicalWidth);
        var verticalRange = Math.Max(0d, area.Height - physicalHeight);
        // For example, a 1920 pixel area with a 1200 pixel window and Left 0.5 gives 1920 - 1200 =
        // 720, so X is area.X + 360.
        var left = area.X + (int)Math.Round(horizontalRange * saved.Left);
        var top = area.Y + (int)Math.Round(verticalRange * saved.Top);

        return new Placement(new Size(width, height), new PixelPoint(left, top), screen);
    }

    /// <summary>
    /// Captures a normal window's content size, placement, and current monitor working area.
    /// </summary>
    /// <param name="size">The normal content size in device-independent units.</param>
    /// <param name="position">The top-left frame position in physical pixels.</param>
    /// <param name="screen">The monitor containing the window.</param>
    /// <param name="frame">System borders around the content in physical pixels.</param>
    /// <param name="maximized">Whether the window is currently maximized.</param>
    /// <returns>The persisted geometry.</returns>
    public static WindowPlacementDto Capture(
        Size size,
        PixelPoint position,
        Screen screen,
        Size frame,
        bool maximized = false)
    {
        var area = screen.WorkingArea;
        // Range is the free space in physical pixels; at zero or below the fraction is undefined,
        // so Capture stores 0.
        var horizontalRange = area.Width - (size.Width + frame.Width) * screen.Scaling;
        var verticalRange = area.Height - (size.Height + frame.Height) * screen.Scaling;
        var left = horizontalRange > 0
            ? double.Clamp((position.X - area.X) / horizontalRange, 0, 1)
            : 0;
        var top = verticalRange > 0
            ? double.Clamp((position.Y - area.Y) / verticalRange, 0, 1)
            : 0;

        return new WindowPlacementDto
        {
            Width = Math.Round(size.Width, 1),
            Height = Math.Round(size.Height, 1),
            Left = Math.Round(left, 5),
            Top = Math.Round(top, 5),
            ScreenX = area.X,
            ScreenY = area.Y,
            ScreenWidth = area.Width,
            ScreenHeight = area.Height,
            IsMaximized = maximized
        };
    }

    /// <summary>
    /// Determines how much two rectangles overlap without allocating a clipped rectangle.
    /// </summary>
    static long IntersectionArea(PixelRect left, PixelRect right)
    {
        var width = Math.Max(
            0,
            Math.Min(left.Right, right.Right) - Math.Max(left.X, right.X));
        var height = Math.Max(
            0,
            Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Y, right.Y));

        // Widening to long before multiplying avoids int overflow for very large rectangles.
        return (long)width * height;
    }

    /// <summary>
    /// Restored geometry and its monitor.
    /// </summary>
    public sealed record Placement(Size Size, PixelPoint Position, Screen Screen);
}
