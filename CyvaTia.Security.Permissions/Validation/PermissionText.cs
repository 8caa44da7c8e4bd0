namespace CyvaTia.Security.Permissions.Validation;

internal static class PermissionText
{
    /// <summary>
    /// Throws for null, empty or whitespace; otherwise returns the trimmed text, with the length
    /// checked after trimming.
    /// </summary>
    public static string Required(string value, int maximumLength, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);

        var result = value.Trim();
        // Reject rather than silently truncate so callers cannot assume they have the full text.
        if (result.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"The value cannot exceed {maximumLength} characters.");
        }

        return result;
    }

    /// <summary>
    /// Null or blank input becomes an empty string rather than null, so callers always get a
    /// non-null result.
    /// </summary>
    public static string Optional(string? value, int maximumLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var result = value.Trim();
        // Reject rather than silently truncate so callers cannot assume they have stored the full text.
        if (result.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"The value cannot exceed {maximumLength} characters.");
        }

        return result;
    }
}
