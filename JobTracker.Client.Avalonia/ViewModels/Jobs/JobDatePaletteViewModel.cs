/*
 * Holds one theme's three job date colours as Avalonia colours for the colour pickers to bind to.
 * They are parsed from the DTO's hex strings, and ToDto writes them back as hex. The generated
 * Overdue, Today and Upcoming properties raise change notifications.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Avalonia.ViewModels.Jobs;

/// <summary>One theme's job date colours, edited with colour pickers.</summary>
public sealed partial class JobDatePaletteViewModel : ObservableObject
{
    public JobDatePaletteViewModel(string name, JobDatePaletteDto palette)
    {
        Name = name;
        // Color.Parse throws on a string it cannot read, so the DTO must hold valid colours.
        _overdue = Color.Parse(palette.Overdue);
        _today = Color.Parse(palette.Today);
        _upcoming = Color.Parse(palette.Upcoming);
    }

    public string Name { get; }

    [ObservableProperty] private Color _overdue;
    [ObservableProperty] private Color _today;
    [ObservableProperty] private Color _upcoming;

    /// <summary>The colours as #RRGGBB, the form JobDatePaletteDto accepts.</summary>
    public JobDatePaletteDto ToDto() => new() { Overdue = Hex(Overdue), Today = Hex(Today), Upcoming = Hex(Upcoming) };

    /// <summary>
    /// Alpha is dropped: a picker colour of 80FF0000 is written as #FF0000.
    /// </summary>
    private static string Hex(Color colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";
}
