using System;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using System.Linq;

namespace IxreVia.ViewModels.Competitions;

/// <summary>
/// One trophy board card. A competition the manager has won carries one
/// <see cref="ManagerTrophyDto"/> per win (a second Telemak Trophy is a second
/// ROW, not a count), so this card is the collapse of all of them.
/// </summary>
public sealed class CompetitionCard
{
    public const double CardWidth = 196;
    public const double CardHeight = 200;
    public const double CardGap = 12;
    /// <summary>
    /// The horizontal step from one card to the next is 196 + 12 = 208.
    /// </summary>
    public const double CardSlot = CardWidth + CardGap;

    public CompetitionCard(
        ImportedCompetition competition,
        IReadOnlyList<ManagerTrophyDto> trophies,
        string? art = null)
    {
        Id = competition.Id;
        Ordinal = competition.Ordinal;
        Name = competition.Name;
        ShortName = competition.ShortName;
        Code = competition.Code;
        NationName = competition.NationName;
        // The competition's own count and the trophy rows can disagree. The larger is kept, so the
        // card never shows fewer wins than it has rows.
        Wins = Math.Max(competition.Wins, trophies.Count);
        // The fallback takes the first dated trophy in the order given, not the latest date.
        LatestWinDate = competition.LatestWinDate ?? trophies.Select(static t => t.WonOn).FirstOrDefault(static d => d.HasValue);
        Seasons = trophies.Select(static t => t.Season).Distinct().OrderByDescending(static s => s).ToList();
        Art = art ?? CompetitionTemplateCatalog.ArtFor(competition);
    }

    /// <summary>
    /// Target-only card: Id and Ordinal stay 0 and no win date is set, so it reads "Not won" and
    /// IsWon is false.
    /// </summary>
    public CompetitionCard(TrackedCompetition wanted)
    {
        Id = 0;
        Name = wanted.Name;
        ShortName = wanted.Name;
        Code = string.Empty;
        NationName = string.Empty;
        Wins = 0;
        Seasons = Array.Empty<int>();
        Art = wanted.Art;
    }

    public uint Id { get; }
    public int Ordinal { get; }
    public string Name { get; }
    public string ShortName { get; }
    public string Code { get; }
    public string NationName { get; }
    public int Wins { get; }
    public DateOnly? LatestWinDate { get; }
    public IReadOnlyList<int> Seasons { get; }
    public string Art { get; }

    /// <summary>
    /// Whether the board offers the remove affordance on this card. Set at
    /// construction.
    /// </summary>
    public bool CanDrop { get; init; }

    /// <summary>Strikes this competition off the target board.</summary>
    public ICommand? DropCommand { get; init; }

    public bool IsWon => Wins > 0;

    /// <summary>The combobox line: name, then the nation and code.</summary>
    public string PickerLabel =>
        string.Join(" — ", new[] { Name, NationName, Code }.Where(static part => !string.IsNullOrWhiteSpace(part)));

    public string Subtitle => LatestWinDate is { } date
        ? $"Last won {date:dd MMM yyyy}"
        : "Not won";

    public string Tooltip =>
        IsWon
            ? $"{Name}: won {(Wins == 1 ? "once" : $"{Wins} times")}"
              + (Seasons.Count > 0 ? $" ({string.Join(", ", Seasons.Select(SeasonLabel))})." : ".")
            : $"{Name}: not won in this career.";

    /// <summary>
    /// Years past 1900 become split seasons, so 2023 gives "2023/24" and 1999 gives "1999/00".
    /// Smaller values print unchanged.
    /// </summary>
    private static string SeasonLabel(int season) => season > 1900
        ? $"{season}/{(season + 1) % 100:00}"
        : season.ToString();

    public override string ToString() => PickerLabel;
}
