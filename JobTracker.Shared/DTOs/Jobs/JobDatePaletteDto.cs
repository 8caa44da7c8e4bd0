/*
 * Holds three colour strings for overdue, today and upcoming dates and checks that each is a '#'
 * followed by six hex digits.
 */
using System.Buffers;
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobDatePaletteDto
{
    /// <summary>
    /// Hex digits in either case, used as a set by the span search in IsRgb.
    /// </summary>
    private static readonly SearchValues<char> RgbDigits = SearchValues.Create("0123456789abcdefABCDEF".AsSpan());

    public string Overdue { get; init; } = string.Empty;

    public string Today { get; init; } = string.Empty;

    public string Upcoming { get; init; } = string.Empty;

    public bool IsValid()
    {
        return IsRgb(Overdue)
            && IsRgb(Today)
            && IsRgb(Upcoming);
    }

    /// <summary>
    /// For example, "#1a2B3c" passes, "#12345" fails on length, and "#12345g" fails because
    /// IndexOfAnyExcept finds the 'g'.
    /// </summary>
    private static bool IsRgb(string value)
    {
        return value is not null
            && value.Length == 7
            && value[0] == '#'
            && value.AsSpan(1).IndexOfAnyExcept(RgbDigits) < 0;
    }
}
