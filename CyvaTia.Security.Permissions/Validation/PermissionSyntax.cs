/*
 * Validates dot-separated paths of at most 128 characters, where each segment starts with a
 * lowercase ASCII letter and continues with lowercase letters or digits.
 */
namespace CyvaTia.Security.Permissions.Validation;

internal static class PermissionSyntax
{
    public const int MaximumPathLength = 128;

    public static bool IsValidPath(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaximumPathLength)
        {
            return false;
        }

        var segmentStart = true;
        foreach (var character in value)
        {
            if (character is '.')
            {
                // A dot at the very start or right after another dot would leave an empty segment.
                if (segmentStart)
                {
                    return false;
                }

                segmentStart = true;
                continue;
            }

            if (segmentStart
                ? character is < 'a' or > 'z'
                : character is not (>= 'a' and <= 'z') and not (>= '0' and <= '9'))
            {
                return false;
            }

            segmentStart = false;
        }

        // A trailing dot, as in "jobs.", ends with segmentStart true and fails.
        return !segmentStart;
    }
}
