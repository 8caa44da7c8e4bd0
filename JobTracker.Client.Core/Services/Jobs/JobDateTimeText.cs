using System.Globalization;

namespace JobTracker.Client.Core.Services.Jobs;

/// <summary>Display text for job dates and times, in the user's culture and local clock.</summary>
public static class JobDateTimeText
{
    /// <summary>A stored UTC moment shown in local time; an unspecified kind is taken as UTC.</summary>
    public static string LocalTimestamp(DateTime utc)
        => utc.ToLocalTime().ToString("d MMM yyyy, h:mm tt", CultureInfo.CurrentCulture);

    public static string Date(DateOnly date) => date.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>A schedule without a date shows as not scheduled; a date without a time shows the date only.</summary>
    public static string Schedule(DateOnly? date, TimeOnly? time)
        => date is not { } day ? "Not scheduled"
            : time is { } at ? Date(day) + ", " + at.ToString("h:mm tt", CultureInfo.CurrentCulture)
            : Date(day);
}
