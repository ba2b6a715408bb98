using IxreVia.Application.Players;
using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;
using FMPlayerDb;
using FMReader.Models;

namespace FMDbApp.Services;

/// <summary>
/// Intake candidates as the harness shows them -- first, then the ones an exported save returns.
/// </summary>
public static class IntakePlayers
{
    /// <summary>
    /// An intake candidate as the harness reads one, mapped through the same row shape as every
    /// other player instead of a second, hand-maintained list of attribute mappings.
    /// </summary>
    public static FoundPlayer ToFoundPlayer(IntakeCandidate candidate, IntakeReferenceData reference)
        => PlayerRowMapper.ToFoundPlayer(IntakeCandidateMapper.ToRow(candidate, reference));

    /// <summary>
    /// A player the exported save returns, in the same shape the intake harness builds its layout from.
    /// </summary>
    public static FoundPlayer ToFoundPlayer(PostIntakePlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);
        var identity = player.Identity;
        var row = new IxreVia.Contracts.PlayerRow
        {
            UniqueId   = player.Uid,
            Name       = player.Name,
            Age        = identity.Age,
            CurrentAbility  = player.CurrentAbility,
            PotentialAbility = player.PotentialAbility,
            PositionSummary = identity.PositionSummary,
            IsGoalkeeper = identity.IsGoalkeeper,
            NationId = identity.NationId,
            Nation   = identity.Nation,
            NationName = identity.Nation,
        };
        // Attributes are set by property name through reflection. A name with no matching
        // PlayerRow property is skipped, and so is an index past the end of the attribute list.
        var type = typeof(IxreVia.Contracts.PlayerRow);
        foreach (var (index, propertyName) in PersonRecord.AttributeOffsets)
        {
            if (index >= identity.Attributes.Count) continue;
            type.GetProperty(propertyName)?.SetValue(row, LiveRecordReader.ToDisplay(identity.Attributes[index]));
        }
        // A null personality is treated as empty. Non-positive scores leave the property at its
        // default.
        var personality = identity.Personality ?? [];
        for (var i = 0; i < personality.Count && i < LivePlayerLayout.PersonalityNames.Length; i++)
        {
            if (personality[i] <= 0) continue;
            type.GetProperty(LivePlayerLayout.PersonalityNames[i])?.SetValue(row, personality[i]);
        }
        var positions = identity.Positions;
        // With fewer than 15 entries, no position is set. Entry 1 is never mapped.
        if (positions.Count >= 15)
        {
            row.PosGoalkeeper              = positions[0];
            row.PosDefenderLeft            = positions[2];
            row.PosDefenderCentre          = positions[3];
            row.PosDefenderRight           = positions[4];
            row.PosDefensiveMidfielder     = positions[5];
            row.PosMidfielderLeft          = positions[6];
            row.PosMidfielderCentre        = positions[7];
            row.PosMidfielderRight         = positions[8];
            row.PosAttackingMidfielderLeft = positions[9];
            row.PosAttackingMidfielderCentre = positions[10];
            row.PosAttackingMidfielderRight  = positions[11];
            row.PosStriker                 = positions[12];
            row.PosWingBackLeft            = positions[13];
            row.PosWingBackRight           = positions[14];
        }
        return PlayerRowMapper.ToFoundPlayer(row);
    }
}
