/*
 * Builds player rows in code and writes them into a career file's players table. Striker fills int
 * properties by reflection, classing each by name as an attribute (an AttributeType name or one of
 * a fixed list of extra names) or as a position rating (starting with "Pos", except Positioning).
 * Insert uses the same two predicates to choose which int properties become columns, next to a
 * fixed list of identity fields. Other values reach the table only through the extra column pairs.
 */
using System.Data.Common;
using FMPlayerDbTests;
using IxreVia.Contracts;

namespace Program.Tests.Application;

/// <summary>Player rows for the application tests, built in code.</summary>
internal static class ApplicationRows
{
    /// <summary>
    /// These get level + shape, capped at 20: with level 10 and shape 4 they are 14, and with level
    /// 18 they are 20.
    /// </summary>
    private static readonly string[] StrikerStrengths =
        ["Finishing", "FirstTouch", "Composure", "OffTheBall", "Anticipation", "Pace", "Acceleration", "Dribbling", "Heading", "Technique"];

    /// <summary>
    /// Set to 2 at any level, but only if IsAttribute also accepts the name, since that check comes
    /// first.
    /// </summary>
    private static readonly string[] Goalkeeping =
        ["Handling", "AerialReach", "CommandOfArea", "Communication", "Kicking", "Throwing", "OneOnOnes", "Reflexes",
         "Eccentricity", "RushingOutTendency", "PunchingTendency"];

    /// <summary>
    /// A striker: every outfield attribute at <paramref name="level"/>, his striker's ones four higher,
    /// goalkeeping at 2, natural at ST and ratings of 1 elsewhere. <paramref name="shape"/> scales his
    /// strengths for rows of the same level and a different shape.
    /// </summary>
    public static PlayerRow Striker(long uid = 1, int level = 10, int shape = 4)
    {
        var row = new PlayerRow
        {
            UniqueId = uid,
            Name = "Player " + uid,
            Age = 22,
            CurrentAbility = 120,
            PotentialAbility = 150,
            PotentialAbilityMax = 150,
            PositionSummary = "ST",
            HeightCm = 178,
            LeftFoot = 8,
            RightFoot = 18,
            ClubId = 10,
            Club = "Test Town",
            ClubName = "Test Town",
        };
        foreach (var property in typeof(PlayerRow).GetProperties())
        {
            // Ratings are skipped here because they are handled by the next loop; with the
            // defaults Passing gets 10 and Handling 2.
            if (property.PropertyType == typeof(int) && property.CanWrite && IsAttribute(property.Name))
            {
                property.SetValue(row, Goalkeeping.Contains(property.Name) ? 2
                    : StrikerStrengths.Contains(property.Name) ? Math.Min(20, level + shape) : level);
            }
        }

        // Every rating is set to 1 before the two striker ratings are set, so this loop must come
        // first or it would overwrite them.
        foreach (var property in typeof(PlayerRow).GetProperties().Where(p => IsRating(p.Name) && p.PropertyType == typeof(int)))
        {
            property.SetValue(row, 1);
        }

        row.PosStriker = 20;
        row.PosAttackingMidfielderCentre = 12;
        return row;
    }

    /// <summary>Writes <paramref name="row"/> into a career file's players table: his identity, club, abilities, attributes and ratings.</summary>
    public static void Insert(DbConnection connection, PlayerRow row, params (string Column, object? Value)[] more)
    {
        // These identity fields are written explicitly, and row fields left off this list, such as
        // PotentialAbilityMax, are not written unless passed in more.
        var columns = new List<(string Column, object? Value)>
        {
            ("UniqueId", row.UniqueId), ("Name", row.Name), ("Age", row.Age), ("PositionSummary", row.PositionSummary),
            ("CurrentAbility", row.CurrentAbility), ("PotentialAbility", row.PotentialAbility), ("ClubId", row.ClubId),
            ("Club", row.Club), ("ClubName", row.ClubName), ("TraitMask", row.TraitMask), ("LeftFoot", row.LeftFoot),
            ("RightFoot", row.RightFoot), ("HeightCm", row.HeightCm),
        };
        foreach (var property in typeof(PlayerRow).GetProperties().Where(p => p.PropertyType == typeof(int)))
        {
            if (IsAttribute(property.Name) || IsRating(property.Name))
            {
                columns.Add((property.Name, property.GetValue(row)));
            }
        }

        // The extra pairs come after the row's own columns.
        QueryCareer.Insert(connection, "players", [.. columns, .. more]);
    }

    /// <summary>
    /// Positioning starts with "Pos" but is an attribute, so without the exclusion Striker would
    /// reset it to 1 and Insert would still write it.
    /// </summary>
    private static bool IsRating(string name) => name.StartsWith("Pos", StringComparison.Ordinal) && name != "Positioning";

    private static bool IsAttribute(string name) =>
        Enum.TryParse<FMTools.Projection.AttributeType>(name, out _)
        || name is "Dirtiness" or "InjuryProneness" or "Versatility" or "Adaptability" or "Ambition" or "Loyalty"
            or "Professionalism" or "Sportsmanship" or "Controversy";
}
