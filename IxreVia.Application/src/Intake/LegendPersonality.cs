using FMTools.Builder;
using IxreVia.Application.Legends;

namespace IxreVia.Application.Intake;

/// <summary>
/// A legend's personality as an intake build takes it: the drivers his development is
/// solved with, the determination floor, and the eight hidden values written to the save.
/// </summary>
public static class LegendPersonality
{
    /// <summary>A personality value as a build driver: null when unknown (zero or below), else 1 to 20.</summary>
    public static int? Driver(int value) => value > 0 ? Math.Clamp(value, 1, IntakeEditor.Natural) : null;

    /// <summary>
    /// Determination raised to the floor a roll's free attributes are raised to
    /// (<see cref="NewgenRoller.FreeAttributeFloor"/>), and no higher than 20.
    /// </summary>
    public static int FlooredDetermination(int determination) =>
        Math.Min(IntakeEditor.Natural, Math.Max(determination, NewgenRoller.FreeAttributeFloor));

    /// <summary>
    /// The eight hidden personality values off his row, in <see cref="LegendCatalogue.PersonalityOrder"/>,
    /// each held to 1 to 20.
    /// </summary>
    public static int[] For(LegendTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        var row = template.Player;
        if (row is null)
        {
            return [];
        }

        int[] values =
        [
            row.Adaptability, row.Ambition, row.Loyalty, row.Pressure,
            row.Professionalism, row.Sportsmanship, row.Temperament, row.Controversy,
        ];
        return [.. values.Select(value => Math.Clamp(value, 1, IntakeEditor.Natural))];
    }
}
