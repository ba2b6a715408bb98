/*
 * Turns an intake candidate into a PlayerRow. Fixed fields are set first, then the nation from the
 * candidate's code or the club's nation, then the attribute properties by reflection, then the
 * per-slot position ratings. Age and the position summary come from IntakeAges.
 */
using FMDatabase;
using FMDatabase.Save;
using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>Projects a database-layer candidate into the existing player-screen contract.</summary>
public static class IntakeCandidateMapper
{
    private const int FirstOutfieldSlot = 2;

    /// <summary>
    /// Inserts a space before each capital after the first character, so "FreeKick" becomes "Free
    /// Kick".
    /// </summary>
    public static string SpacedAttributeName(string column)
        => string.Concat(column.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));

    public static IxreVia.Contracts.PlayerRow ToRow(IntakeCandidate candidate, IntakeReferenceData reference)
    {
        // UniqueId is fixed at 0 for every candidate. IsGoalkeeper needs only one position entry,
        // while the summary needs at least 15.
        var row = new IxreVia.Contracts.PlayerRow
        {
            UniqueId = 0,
            Name = candidate.Name,
            CurrentAbility = candidate.CurrentAbility,
            PotentialAbility = candidate.PotentialAbility,
            PositionSummary = PositionSummary(candidate),
            IsGoalkeeper = candidate.Positions.Count > 0 && candidate.Positions[0] == 20,
            Age = IntakeAge(candidate),
        };
        // A positive code is translated through NationCodes, and zero or a negative code falls
        // back to the club's nation. A result of 0 leaves all three nation fields at their
        // defaults, and a missing demonym or name becomes an empty string.
        int nationId = candidate.NationCode > 0
            ? reference.NationCodes.NationId((uint)candidate.NationCode)
            : reference.ClubNationId;
        if (nationId != 0)
        {
            row.NationId = nationId;
            row.Nation = reference.Nations.Demonym(nationId) ?? string.Empty;
            row.NationName = reference.Nations.Name(nationId) ?? string.Empty;
        }
        WriteAttributes(candidate, row);
        WritePositions(candidate, row);
        return row;
    }

    private static int IntakeAge(IntakeCandidate candidate)
        => IntakeAges.At(candidate.BirthYear, candidate.BirthDayOfYear);

    private static void WriteAttributes(IntakeCandidate candidate, IxreVia.Contracts.PlayerRow row)
    {
        Type type = typeof(IxreVia.Contracts.PlayerRow);
        foreach ((int offset, string column) in PersonRecord.AttributeOffsets)
        {
            // Offsets past the end of the candidate's attribute list are skipped, so a short list
            // just leaves those properties unset.
            if (offset >= candidate.Attributes.Count)
            {
                continue;
            }
            // The property is looked up by column name, and a column with no matching property is
            // silently skipped through ?.; each raw value passes through ToDisplay before it is
            // set.
            type.GetProperty(column)?.SetValue(row, LiveRecordReader.ToDisplay(candidate.Attributes[offset]));
        }
    }

    private static void WritePositions(IntakeCandidate candidate, IxreVia.Contracts.PlayerRow row)
    {
        IReadOnlyList<int> p = candidate.Positions;
        // Fewer than 15 entries leaves every Pos property unset; index 1 is never copied.
        if (p.Count < 15)
        {
            return;
        }
        row.PosGoalkeeper = p[0];
        row.PosDefenderLeft = p[FirstOutfieldSlot];
        row.PosDefenderCentre = p[3];
        row.PosDefenderRight = p[4];
        row.PosDefensiveMidfielder = p[5];
        row.PosMidfielderLeft = p[6];
        row.PosMidfielderCentre = p[7];
        row.PosMidfielderRight = p[8];
        row.PosAttackingMidfielderLeft = p[9];
        row.PosAttackingMidfielderCentre = p[10];
        row.PosAttackingMidfielderRight = p[11];
        row.PosStriker = p[12];
        row.PosWingBackLeft = p[13];
        row.PosWingBackRight = p[14];
    }

    private static string PositionSummary(IntakeCandidate candidate) => IntakeAges.PositionSummary(candidate.Positions);
}
