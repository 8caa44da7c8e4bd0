/*
 * Normalize trims and upper-cases names for lookup, while ToCommandName also inserts underscores
 * at word boundaries in type names.
 */
using System.Text.RegularExpressions;

namespace CyvaTia.Commands.CommandFlow.Core.Naming;

internal static class CommandNameNormalizer
{
    // ReSharper disable once MemberCanBePrivate.Global
    public static string Normalize(string name)
    {
        return name.Trim().ToUpperInvariant();
    }

    public static string ToCommandName(string typeName)
    {
        var underscored = PascalSplitter.Replace(typeName.Trim(), "_");
        return underscored.ToUpperInvariant();
    }

    /// <summary>
    /// For HTTPRequestSent it splits before "Re" and after the lower-case t, giving
    /// HTTP_REQUEST_SENT; matching times out after 100 ms.
    /// </summary>
    private static readonly Regex PascalSplitter = new(
        @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));
}
