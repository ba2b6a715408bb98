/*
 * Immutable request records carried into intake operations; as records they compare by value, and
 * optional parameters such as Slot default to null when omitted.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Intake;

/// <summary>
/// Spread defaults to 1.0 and SpendFreeAttributes to true when omitted.
/// </summary>
public sealed record IntakeRerollRequest(uint Uid, double Spread = 1.0,
    bool SpendFreeAttributes = true, int? Slot = null);

public sealed record IntakeLegendRequest(uint Uid, string LegendKey, string Maturity,
    bool KeepName, int? NationId, int? Slot = null);

public sealed record IntakeBuildRequest(uint Uid, string Position, int CurrentAbility,
    int PotentialAbility, IReadOnlyDictionary<string, int> AttributeTargets,
    int? NationId, string FirstName, string Surname, int? HeightCm,
    IReadOnlyList<int> Personality, string? Role = null,
    int? TargetRoleScore = null, int? MatchEngineTarget = null,
    string? Maturity = null, string? PositionWrite = null, int? Slot = null);

public sealed record IntakeForgetRequest(uint Uid, int? Slot = null);

/// <summary>
/// Identifies its target by intake year and slot, with no Uid.
/// </summary>
public sealed record IntakeForgetSlotRequest(int IntakeYear, int Slot);
