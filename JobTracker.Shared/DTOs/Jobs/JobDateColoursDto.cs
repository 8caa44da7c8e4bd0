/*
 * Pairs a light and a dark date palette so both can be checked together.
 */
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobDateColoursDto
{
    public JobDatePaletteDto Light { get; init; } = new();

    public JobDatePaletteDto Dark { get; init; } = new();

    /// <summary>
    /// Both palettes must be non-null and each must pass its own hex-colour check, because an init
    /// setter can replace either default with null.
    /// </summary>
    public bool IsValid()
    {
        return Light is not null
            && Dark is not null
            && Light.IsValid()
            && Dark.IsValid();
    }
}
