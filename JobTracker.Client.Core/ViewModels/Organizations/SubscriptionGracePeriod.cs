/*
 * Formats a subscription grace-period deadline, either as a days-left countdown rounded up or as
 * the deadline in local time.
 */
namespace JobTracker.Client.Core.ViewModels.Organizations;

internal static class SubscriptionGracePeriod
{
    public static string? Countdown(DateTime? deadlineUtc, DateTime nowUtc)
    {
        if (deadlineUtc is not { } deadline || deadline <= nowUtc)
        {
            return null;
        }

        // Partial days round up, so 1.2 days left shows "2 days left" and 0.5 shows "1 day left".
        var days = (int)Math.Ceiling((deadline - nowUtc).TotalDays);
        return days == 1 ? "1 day left" : $"{days} days left";
    }

    public static string LocalDeadline(DateTime deadlineUtc)
    {
        var deadline = DateTime.SpecifyKind(deadlineUtc, DateTimeKind.Utc).ToLocalTime();
        return deadline.ToString("d MMM yyyy, h:mm tt");
    }
}
