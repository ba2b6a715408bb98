using FMReader.Models;
using FMTools.Models.Attributes;
using IxreVia.Contracts;

namespace FMScoring;

/// <summary>
/// The stored attributes scoring reads, once: their column names in the players table, in a fixed
/// order, and the moves between that order's dense vector, a <see cref="PlayerRow"/> and the packed
/// <see cref="PlayerAttributes"/> the FMTools formulas read. Slot i of every vector is
/// <see cref="Names"/>[i].
/// </summary>
public static class ScoringAttributes
{
    /// <summary>One stored attribute: its column, and where it sits in the packs.</summary>
    private sealed record Slot(string Name, Func<PlayerAttributes, int> Get, Action<PlayerAttributes, int> Set);

    // The players table's attribute columns in its own order: technical, set pieces, mental, physical,
    // goalkeeping, hidden. FirstTouch and Passing are one column each; the goalkeeping pack carries
    // copies of them, read when the technical pack is absent and written alongside it.
    private static readonly Slot[] Slots =
    [
        new("Crossing", a => a.Technical?.Crossing ?? 0, (a, v) => (a.Technical ??= new()).Crossing = v),
        new("Dribbling", a => a.Technical?.Dribbling ?? 0, (a, v) => (a.Technical ??= new()).Dribbling = v),
        new("Finishing", a => a.Technical?.Finishing ?? 0, (a, v) => (a.Technical ??= new()).Finishing = v),
        new("FirstTouch", a => a.Technical?.FirstTouch ?? a.Goalkeeping?.FirstTouch ?? 0,
            (a, v) => { (a.Technical ??= new()).FirstTouch = v; (a.Goalkeeping ??= new()).FirstTouch = v; }),
        new("Heading", a => a.Technical?.Heading ?? 0, (a, v) => (a.Technical ??= new()).Heading = v),
        new("LongShots", a => a.Technical?.LongShots ?? 0, (a, v) => (a.Technical ??= new()).LongShots = v),
        new("Marking", a => a.Technical?.Marking ?? 0, (a, v) => (a.Technical ??= new()).Marking = v),
        new("Passing", a => a.Technical?.Passing ?? a.Goalkeeping?.Passing ?? 0,
            (a, v) => { (a.Technical ??= new()).Passing = v; (a.Goalkeeping ??= new()).Passing = v; }),
        new("Tackling", a => a.Technical?.Tackling ?? 0, (a, v) => (a.Technical ??= new()).Tackling = v),
        new("Technique", a => a.Technical?.Technique ?? 0, (a, v) => (a.Technical ??= new()).Technique = v),

        new("Corners", a => a.SetPieces?.Corners ?? 0, (a, v) => (a.SetPieces ??= new()).Corners = v),
        new("FreeKickTaking", a => a.SetPieces?.FreeKickTaking ?? 0, (a, v) => (a.SetPieces ??= new()).FreeKickTaking = v),
        new("LongThrows", a => a.SetPieces?.LongThrows ?? 0, (a, v) => (a.SetPieces ??= new()).LongThrows = v),
        new("PenaltyTaking", a => a.SetPieces?.PenaltyTaking ?? 0, (a, v) => (a.SetPieces ??= new()).PenaltyTaking = v),

        new("Aggression", a => a.Mental.Aggression, (a, v) => a.Mental.Aggression = v),
        new("Anticipation", a => a.Mental.Anticipation, (a, v) => a.Mental.Anticipation = v),
        new("Bravery", a => a.Mental.Bravery, (a, v) => a.Mental.Bravery = v),
        new("Composure", a => a.Mental.Composure, (a, v) => a.Mental.Composure = v),
        new("Concentration", a => a.Mental.Concentration, (a, v) => a.Mental.Concentration = v),
        new("Decisions", a => a.Mental.Decisions, (a, v) => a.Mental.Decisions = v),
        new("Determination", a => a.Mental.Determination, (a, v) => a.Mental.Determination = v),
        new("Flair", a => a.Mental.Flair, (a, v) => a.Mental.Flair = v),
        new("Leadership", a => a.Mental.Leadership, (a, v) => a.Mental.Leadership = v),
        new("OffTheBall", a => a.Mental.OffTheBall, (a, v) => a.Mental.OffTheBall = v),
        new("Positioning", a => a.Mental.Positioning, (a, v) => a.Mental.Positioning = v),
        new("Teamwork", a => a.Mental.Teamwork, (a, v) => a.Mental.Teamwork = v),
        new("Vision", a => a.Mental.Vision, (a, v) => a.Mental.Vision = v),
        new("WorkRate", a => a.Mental.WorkRate, (a, v) => a.Mental.WorkRate = v),

        new("Acceleration", a => a.Physical.Acceleration, (a, v) => a.Physical.Acceleration = v),
        new("Agility", a => a.Physical.Agility, (a, v) => a.Physical.Agility = v),
        new("Balance", a => a.Physical.Balance, (a, v) => a.Physical.Balance = v),
        new("JumpingReach", a => a.Physical.JumpingReach, (a, v) => a.Physical.JumpingReach = v),
        new("NaturalFitness", a => a.Physical.NaturalFitness, (a, v) => a.Physical.NaturalFitness = v),
        new("Pace", a => a.Physical.Pace, (a, v) => a.Physical.Pace = v),
        new("Stamina", a => a.Physical.Stamina, (a, v) => a.Physical.Stamina = v),
        new("Strength", a => a.Physical.Strength, (a, v) => a.Physical.Strength = v),

        new("AerialReach", a => a.Goalkeeping?.AerialReach ?? 0, (a, v) => (a.Goalkeeping ??= new()).AerialReach = v),
        new("CommandOfArea", a => a.Goalkeeping?.CommandOfArea ?? 0, (a, v) => (a.Goalkeeping ??= new()).CommandOfArea = v),
        new("Communication", a => a.Goalkeeping?.Communication ?? 0, (a, v) => (a.Goalkeeping ??= new()).Communication = v),
        new("Eccentricity", a => a.Goalkeeping?.Eccentricity ?? 0, (a, v) => (a.Goalkeeping ??= new()).Eccentricity = v),
        new("Handling", a => a.Goalkeeping?.Handling ?? 0, (a, v) => (a.Goalkeeping ??= new()).Handling = v),
        new("Kicking", a => a.Goalkeeping?.Kicking ?? 0, (a, v) => (a.Goalkeeping ??= new()).Kicking = v),
        new("PunchingTendency", a => a.Goalkeeping?.PunchingTendency ?? 0, (a, v) => (a.Goalkeeping ??= new()).PunchingTendency = v),
        new("RushingOutTendency", a => a.Goalkeeping?.RushingOutTendency ?? 0, (a, v) => (a.Goalkeeping ??= new()).RushingOutTendency = v),
        new("Throwing", a => a.Goalkeeping?.Throwing ?? 0, (a, v) => (a.Goalkeeping ??= new()).Throwing = v),
        new("OneOnOnes", a => a.Goalkeeping?.OneOnOnes ?? 0, (a, v) => (a.Goalkeeping ??= new()).OneOnOnes = v),
        new("Reflexes", a => a.Goalkeeping?.Reflexes ?? 0, (a, v) => (a.Goalkeeping ??= new()).Reflexes = v),

        new("Adaptability", a => a.Hidden?.Adaptability ?? 0, (a, v) => (a.Hidden ??= new()).Adaptability = v),
        new("Ambition", a => a.Hidden?.Ambition ?? 0, (a, v) => (a.Hidden ??= new()).Ambition = v),
        new("Loyalty", a => a.Hidden?.Loyalty ?? 0, (a, v) => (a.Hidden ??= new()).Loyalty = v),
        new("Pressure", a => a.Hidden?.Pressure ?? 0, (a, v) => (a.Hidden ??= new()).Pressure = v),
        new("Professionalism", a => a.Hidden?.Professionalism ?? 0, (a, v) => (a.Hidden ??= new()).Professionalism = v),
        new("Sportsmanship", a => a.Hidden?.Sportsmanship ?? 0, (a, v) => (a.Hidden ??= new()).Sportsmanship = v),
        new("Temperament", a => a.Hidden?.Temperament ?? 0, (a, v) => (a.Hidden ??= new()).Temperament = v),
        new("Controversy", a => a.Hidden?.Controversy ?? 0, (a, v) => (a.Hidden ??= new()).Controversy = v),
        new("Consistency", a => a.Hidden?.Consistency ?? 0, (a, v) => (a.Hidden ??= new()).Consistency = v),
        new("ImportantMatches", a => a.Hidden?.ImportantMatches ?? 0, (a, v) => (a.Hidden ??= new()).ImportantMatches = v),
        new("InjuryProneness", a => a.Hidden?.InjuryProneness ?? 0, (a, v) => (a.Hidden ??= new()).InjuryProneness = v),
        new("Dirtiness", a => a.Hidden?.Dirtiness ?? 0, (a, v) => (a.Hidden ??= new()).Dirtiness = v),
        new("Versatility", a => a.Hidden?.Versatility ?? 0, (a, v) => (a.Hidden ??= new()).Versatility = v),
    ];

    /// <summary>The attribute columns, in vector order.</summary>
    public static IReadOnlyList<string> Names { get; } = Slots.Select(slot => slot.Name).ToArray();

    /// <summary>How many attributes a vector holds.</summary>
    public static int Count => Slots.Length;

    private static readonly Dictionary<string, int> Index =
        Names.Select((name, index) => (name, index)).ToDictionary(pair => pair.name, pair => pair.index, StringComparer.Ordinal);

    // Each attribute's int property on the player row; the row carries one per column.
    private static readonly Func<PlayerRow, int>[] RowReaders = Slots
        .Select(slot => typeof(PlayerRow).GetProperty(slot.Name)?.GetGetMethod() is { } getter && getter.ReturnType == typeof(int)
            ? getter.CreateDelegate<Func<PlayerRow, int>>()
            : throw new InvalidOperationException($"{nameof(PlayerRow)} has no int column {slot.Name}."))
        .ToArray();

    /// <summary>The slot of an attribute column, or -1 when it is not a stored attribute.</summary>
    public static int IndexOf(string name) => Index.TryGetValue(name, out var index) ? index : -1;

    /// <summary>A zeroed vector, one slot per attribute.</summary>
    public static int[] CreateVector() => new int[Slots.Length];

    /// <summary>Packed attributes with every pack present, ready for <see cref="Hydrate"/>.</summary>
    public static PlayerAttributes CreateAttributes() => new()
    {
        Technical = new Technical(),
        Goalkeeping = new Goalkeeping(),
        SetPieces = new SetPieces(),
        Hidden = new Hidden(),
    };

    /// <summary>Copies the row's attribute columns into the vector.</summary>
    public static void Fill(PlayerRow row, int[] vector)
    {
        for (var i = 0; i < RowReaders.Length; i++)
        {
            vector[i] = RowReaders[i](row);
        }
    }

    /// <summary>Writes the vector into the packs, creating any pack that is missing.</summary>
    public static void Hydrate(int[] vector, PlayerAttributes attributes)
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            Slots[i].Set(attributes, vector[i]);
        }
    }

    /// <summary>Reads the packs into the vector; an attribute of a missing pack reads as 0.</summary>
    public static void Dehydrate(PlayerAttributes attributes, int[] vector)
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            vector[i] = Slots[i].Get(attributes);
        }
    }
}
