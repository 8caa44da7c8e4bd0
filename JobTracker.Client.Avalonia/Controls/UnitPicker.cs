/*
 * An auto-complete box offering a fixed list of units. Each unit appears as code and name, and
 * choosing one leaves only the code as the text.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class UnitPicker : CommittedAutoCompleteBox
{
    private sealed record UnitChoice(string Code, string Name)
    {
        /// <summary>
        /// Suggestions are displayed as, for example, "EA · Each".
        /// </summary>
        public override string ToString() => $"{Code} · {Name}";
    }

    public UnitPicker()
    {
        ItemsSource = new UnitChoice[]
        {
            new UnitChoice("EA", "Each"), new UnitChoice("HR", "Hour"), new UnitChoice("DAY", "Day"),
            new UnitChoice("M", "Metre"), new UnitChoice("PK", "Pack"), new UnitChoice("SET", "Set"),
            new UnitChoice("JOB", "Job")
        };
        // A zero delay shows suggestions on the first keystroke.
        MinimumPopulateDelay = TimeSpan.Zero;
        MaxLength = 30;
        SelectionCommitted += item =>
        {
            // This replaces the displayed "EA · Each" with just "EA".
            if (item is UnitChoice choice) SetCurrentValue(TextProperty, choice.Code);
        };
    }
}
