using System.Globalization;

namespace JobTracker.Shared.Numbering;

/// <summary>A 3-digit day sequence may exceed 999; the yyMMdd prefix still sorts by creation day.</summary>
public static class DocumentNumbers
{
    public static string Format(DateTime creationDay, long sequence)
    {
        // Sequences start at 1; zero or negative throws.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sequence);
        // D3 pads to at least three digits, e.g. a day of 2024-03-05 and sequence 7 give
        // "240305007", and 1234 gives "2403051234".
        return creationDay.ToString("yyMMdd", CultureInfo.InvariantCulture) + sequence.ToString("D3", CultureInfo.InvariantCulture);
    }

    public static string JobReference(string number) => Reference(number, "J-");
    /// <summary>Preserves blank optional numbers without making every caller branch.</summary>
    public static string QuoteReference(string number) => Reference(number, "Q-");
    public static string InvoiceReference(string number) => Reference(number, "I-");

    private static string Reference(string number, string prefix) =>
        string.IsNullOrEmpty(number) ? string.Empty : prefix + number;
}
