using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>The overdue, today and upcoming date cues of the jobs list, per theme.</summary>
public static class JobDateColours
{
    public static JobDateColoursDto Defaults { get; } = new()
    {
        Light = new() { Overdue = "#C62828", Today = "#B26A00", Upcoming = "#2563EB" },
        Dark = new() { Overdue = "#E5534B", Today = "#D9A441", Upcoming = "#5B8DEF" }
    };

    /// <summary>
    /// Writes the Job*Brush and Job*SoftBrush resources for the theme in use; missing or invalid
    /// colours fall back to the defaults.
    /// </summary>
    public static void Apply(IResourceDictionary resources, JobDateColoursDto? colours, ThemeVariant? theme)
    {
        if (colours is null || !colours.IsValid())
            colours = Defaults;
        var palette = theme == ThemeVariant.Dark ? colours.Dark : colours.Light;
        Set(resources, "JobOverdue", palette.Overdue);
        Set(resources, "JobToday", palette.Today);
        Set(resources, "JobUpcoming", palette.Upcoming);
    }

    private static void Set(IResourceDictionary resources, string key, string hex)
    {
        var colour = Color.Parse(hex);
        resources[key + "Brush"] = new SolidColorBrush(colour);
        // The soft brush is the same colour at low opacity, for the cue's background.
        resources[key + "SoftBrush"] = new SolidColorBrush(Color.FromArgb(0x2E, colour.R, colour.G, colour.B));
    }
}
