namespace FMDbApp.ViewModels;

/// <summary>
/// The body of "how did he grow that season?" — the attributes recorded for a player in one season.
/// </summary>
/// <remarks>
/// A snapshot exists only for players a save carried a live record for, and only from the
/// imports that took one. When there is none the view says so explicitly instead of showing
/// the database's attributes as the season's.
/// </remarks>
public sealed class SeasonAttributesViewModel
{
    private SeasonAttributesViewModel(string title, string headerText, string subject, FMReader.Models.PlayerAttributes? attributes,
        bool isGoalkeeper, string message)
    {
        Title = title;
        HeaderText = headerText;
        Subject = subject;
        // An empty object means bindings always have something to read. HasAttributes, not this
        // object, says whether a snapshot exists.
        Attributes = attributes ?? new FMReader.Models.PlayerAttributes();
        HasAttributes = attributes is not null;
        IsGoalkeeper = isGoalkeeper;
        Message = message;
    }

    /// <summary>The page's title — his name.</summary>
    public string Title { get; }

    /// <summary>Names the season — "Attributes · 2025/26".</summary>
    public string HeaderText { get; }

    /// <summary>What he was in that season — club, age, positions and ability as recorded then.</summary>
    public string Subject { get; }

    /// <summary>The attribute snapshot the season's import took; all zero when there is none.</summary>
    public FMReader.Models.PlayerAttributes Attributes { get; }

    /// <summary>Whether <see cref="Attributes"/> is a measurement at all or a page with nothing on it.</summary>
    public bool HasAttributes { get; }

    /// <summary>Which attribute column set to show.</summary>
    public bool IsGoalkeeper { get; }

    /// <summary>The note under the header — what the reading is, or why the page is empty.</summary>
    public string Message { get; }

    public static SeasonAttributesViewModel For(IxreVia.Contracts.PlayerRow? row, string season,
        string playerName, IxreVia.Contracts.FigureFormat? figures = null)
    {
        // A null format counts as Full, so ability is shown unless a caller hides it.
        var abilityVisible = (figures ?? IxreVia.Contracts.FigureFormat.Full).ShowsAbility;
        var header = $"Attributes · {season}";
        // No row means no snapshot. The page explains this rather than filling in the database's
        // career-start attributes.
        if (row is null)
        {
            return new SeasonAttributesViewModel(playerName, header, $"No attributes stored for {season}",
                null, false,
                $"No attribute snapshot was captured for {playerName} in {season}. Snapshots cover " +
                "the players a save carried a live record for, and only from the imports that took one — " +
                "for anyone else the database holds the attributes his career started with, and filing " +
                "those under a season would record a measurement nobody took.");
        }

        // Only the mapped attributes are used here. Every other detail is read straight from the
        // row.
        var mapped = IxreVia.Application.Players.PlayerRowMapper.ToFoundPlayer(row);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.Club)) parts.Add(row.Club);
        // Invariant culture keeps the age digits the same in every locale.
        if (row.Age > 0) parts.Add($"aged {row.Age.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(row.PositionSummary)) parts.Add(row.PositionSummary);
        // When ability is hidden, the message below also drops "ability" so the note never
        // mentions figures the page does not show.
        if (abilityVisible) parts.Add($"CA {row.CurrentAbility} / PA {row.PotentialAbility}");

        // The title comes from row.Name. playerName is used only when there is no row.
        return new SeasonAttributesViewModel(row.Name, header, string.Join(" · ", parts),
            mapped.Attributes, row.IsGoalkeeper,
            abilityVisible
                ? "The player as he was at the last import of that season. Club, age and ability are the season's too; his name and nation come from the player table, which does not vary by season."
                : "The player as he was at the last import of that season. Club and age are the season's too; his name and nation come from the player table, which does not vary by season.");
    }
}
