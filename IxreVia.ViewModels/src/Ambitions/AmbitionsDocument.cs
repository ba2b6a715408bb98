using System.Text.Json.Serialization;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>When an ambition is judged.</summary>
public enum AmbitionPeriod
{
    /// <summary>The season it is set in.</summary>
    ThisSeason,
    /// <summary>Every season.</summary>
    EverySeason,
    /// <summary>By the close of a named season.</summary>
    BySeason,
    /// <summary>Over the whole career.</summary>
    Career,
    /// <summary>Inside a number of seasons, counted from the season it is set in.</summary>
    WithinSeasons,
}

/// <summary>The tabs the Ambitions screen files an ambition under.</summary>
public enum AmbitionGroup { Trophies, League, Squad, Money }

/// <summary>What an ambition aims at, and the unit its value is counted in.</summary>
public enum AmbitionKind
{
    /// <summary>Win a competition.</summary>
    Trophy,
    /// <summary>Win a competition <see cref="Ambition.Value"/> times or, with no competition chosen, win
    /// <see cref="Ambition.Value"/> competitions of any kind.</summary>
    TrophyCount,
    /// <summary>Complete <see cref="Ambition.Value"/> legs of a Trophy Cabinet challenge.</summary>
    Cabinet,
    /// <summary>Finish in the top <see cref="Ambition.Value"/> — 1 is the title.</summary>
    LeagueFinish,
    /// <summary>Bring the club's debt down by <see cref="Ambition.Value"/>. Zero — clear it.</summary>
    ReduceDebt,
    /// <summary>Spend no more on transfers than the budget.</summary>
    TransferBudget,
    /// <summary>Net transfer spend — fees paid minus fees received — of no more than <see cref="Ambition.Value"/>.</summary>
    NetSpend,
    /// <summary>No more than <see cref="Ambition.Value"/> permanent signings.</summary>
    SigningsAtMost,
    /// <summary>Move on at least <see cref="Ambition.Value"/> players.</summary>
    PlayersOutAtLeast,
    /// <summary>The club's weekly wage bill to stay <b>at or under</b> <see cref="Ambition.Value"/>.</summary>
    WageBill,
    /// <summary>The players' weekly wages kept within the weekly wage <b>budget</b> the board has set.</summary>
    WageBudget,
    /// <summary>Keep the club's balance above <see cref="Ambition.Value"/>.</summary>
    BalanceAbove,
}

/// <summary>
/// The ambitions file.
/// </summary>
public sealed class AmbitionsDocument
{
    /// <summary>
    /// A file that omits the field reads as 1, because the initializer stands when the key is
    /// absent.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Starts empty, so a new document and a file without the key both give an empty list rather
    /// than null.
    /// </summary>
    public List<Ambition> Ambitions { get; set; } = [];

    /// <summary>
    /// Notes of the club taken from saves.
    /// </summary>
    public List<AmbitionCheckpoint> Checkpoints { get; set; } = [];

    /// <summary>
    /// The game's first season; null until it is known.
    /// </summary>
    public int? CareerStartSeason { get; set; }
}

/// <summary>
/// One target the user set. Which of the optional fields apply depends on Kind and Period: BySeason
/// for the BySeason period, WithinSeasons for trophies, and the baselines for ReduceDebt and
/// TransferBudget.
/// </summary>
public sealed class Ambition
{
    /// <summary>
    /// A fresh GUID as 32 hex digits without hyphens. A loaded file overwrites it, so an ambition
    /// keeps the same Id across loads.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Fixes the unit of Value, the tab from GroupOf and the periods offered by PeriodsFor.
    /// </summary>
    public AmbitionKind Kind { get; set; }

    /// <summary>
    /// Should be one of PeriodsFor(Kind). Nothing here enforces that, and the text helpers render
    /// any value.
    /// </summary>
    public AmbitionPeriod Period { get; set; }

    /// <summary>The target — how many times, how high a finish, how much money, how many signings.</summary>
    public long Value { get; set; }

    /// <summary>The competition to win — null counts trophies of any kind.</summary>
    public long? CompetitionId { get; set; }

    /// <summary>
    /// The competition's name, as shown in the sentence; null when none was recorded.
    /// </summary>
    public string? CompetitionName { get; set; }

    /// <summary>The season a <see cref="AmbitionPeriod.BySeason"/> ambition must be met by.</summary>
    public int? BySeason { get; set; }

    /// <summary>
    /// How many seasons a trophy ambition allows, counted from <see cref="SetSeason"/>.
    /// </summary>
    public int? WithinSeasons { get; set; }

    /// <summary>The season it was set in.</summary>
    public int SetSeason { get; set; }

    /// <summary>When it was set, in the game.</summary>
    public DateOnly SetOn { get; set; }

    /// <summary>
    /// The club's balance when a ReduceDebt ambition was set - the "before" the card counts down from.
    /// Debt is carried as a negative. Null on anything recorded before this field.
    /// </summary>
    public long? BaselineBalance { get; set; }

    /// <summary>
    /// The transfer budget a <see cref="AmbitionKind.TransferBudget"/> ambition was set at — the
    /// "before" the card counts the season's remaining spend from. Null on anything recorded before
    /// this field.
    /// </summary>
    public long? BaselineTransferBudget { get; set; }
}

/// <summary>One observation of the club, from a save.</summary>
public sealed class AmbitionCheckpoint
{
    /// <summary>
    /// The in-game date of the save the note came from, which orders checkpoints within a season.
    /// </summary>
    public DateOnly GameDate { get; set; }
    public int Season { get; set; }

    /// <summary>
    /// Null means the save gave no balance, which is not the same as a balance of zero. Debt shows
    /// as a negative figure, as with BaselineBalance.
    /// </summary>
    public long? BalanceGbp { get; set; }

    /// <summary>The transfer budget, if the save showed one.</summary>
    public long? TransferBudgetGbp { get; set; }

    /// <summary>The squad's weekly wage bill.</summary>
    public long? WageBillGbp { get; set; }

    /// <summary>
    /// The board's weekly wage budget, which WageBudget compares players' wages against. Null when
    /// the save gave none.
    /// </summary>
    public long? WageBudgetGbp { get; set; }

    /// <summary>The club the facts were read of.</summary>
    public string? Club { get; set; }

    /// <summary>
    /// The league's name as read. Club, League and the table fields can each be missing
    /// independently.
    /// </summary>
    public string? League { get; set; }

    /// <summary>Where the club stood in the league when it was read.</summary>
    public int? Position { get; set; }

    /// <summary>
    /// The league's size, read with Position; for example, Position 3 of Teams 20. IsLeagueComplete
    /// uses Played and Games, not this.
    /// </summary>
    public int? Teams { get; set; }

    /// <summary>Matches played in it when it was read.</summary>
    public int? Played { get; set; }

    /// <summary>The league's length in matches.</summary>
    public int? Games { get; set; }

    /// <summary>Every league match has been played.</summary>
    [JsonIgnore]
    public bool IsLeagueComplete =>
        Games is > 0 && Played >= Games;
}

/// <summary>The league the club played in, as a save reports it.</summary>
public sealed record AmbitionLeague(string Name, string Club, int Position, int Teams, int Played, int Games)
{
    /// <summary>Every league match has been played.</summary>
    public bool IsComplete => Games > 0 && Played >= Games;
}

/// <summary>One competition the club takes part in, with its status.</summary>
public sealed record CompetitionRun(long CompetitionId, string Name, bool IsAlive, string Status);

/// <summary>What a season's record is made of — the table and the competitions.</summary>
public sealed record AmbitionSeasonFacts(
    DateOnly? GameDate,
    AmbitionLeague? League,
    IReadOnlyList<CompetitionRun> Runs);

/// <summary>A Trophy Cabinet challenge's progress, by challenge name.</summary>
public sealed record CabinetTally(string Name, int Done, int Legs, int TrophiesWon, int Trophies, bool IsCustom);
