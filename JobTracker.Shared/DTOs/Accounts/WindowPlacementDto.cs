namespace JobTracker.Shared.DTOs.Accounts;

/// <summary>Captures a bounded desktop window bounds.</summary>
public sealed record WindowPlacementDto
{
    /// <summary>Gets the window width in logical desktop pixels.</summary>
    public double Width { get; init; }

    /// <summary>Gets the window height in logical desktop pixels.</summary>
    public double Height { get; init; }

    /// <summary>Gets the normalized left offset relative to the virtual screen.</summary>
    public double Left { get; init; }

    /// <summary>Gets the normalized top offset relative to the virtual screen.</summary>
    public double Top { get; init; }

    /// <summary>Gets the screen X coordinate when captured.</summary>
    public int ScreenX { get; init; }

    /// <summary>Gets the screen Y coordinate when captured.</summary>
    public int ScreenY { get; init; }

    /// <summary>Gets the captured screen width when available.</summary>
    public int ScreenWidth { get; init; }

    /// <summary>Gets the captured screen height when available.</summary>
    public int ScreenHeight { get; init; }

    /// <summary>Gets whether the window was maximized.</summary>
    public bool IsMaximized { get; init; }

    /// <summary>Validates that stored coordinates are bounded and finite.</summary>
    public bool IsValid()
    {
        // Widths and heights must be finite and between 100 and the given maximum, inclusive; NaN
        // and infinities fail because IsFinite is checked before the range.
        static bool bounded(double value, double maximum) =>
            double.IsFinite(value) && value >= 100 && value <= maximum;

        // Left and Top are fractions from 0 to 1, so 0.5 stores an offset halfway across. The
        // screen size must be positive, so a zero width or height left by a missing capture fails
        // validation. Screen origins may be negative but must stay within one million either way.
        return bounded(Width, 16384)
            && bounded(Height, 16384)
            && double.IsFinite(Left) && Left is >= 0 and <= 1
            && double.IsFinite(Top) && Top is >= 0 and <= 1
            && ScreenX is >= -1000000 and <= 1000000
            && ScreenY is >= -1000000 and <= 1000000
            && ScreenWidth is > 0 and <= 65536
            && ScreenHeight is > 0 and <= 65536;
    }
}
