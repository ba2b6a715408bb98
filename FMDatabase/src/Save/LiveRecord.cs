using System.Runtime.CompilerServices;

namespace FMDatabase.Save;

/// <summary>
/// One walked save record, its struct offset and decoded fields.
/// </summary>
public sealed record LiveRecord(
    uint RecIndex, long Offset,
    int HomeReputation, int CurrentReputation, int WorldReputation,
    int CurrentAbility, int PotentialAbility,
    IReadOnlyList<int> Positions, IReadOnlyList<int> Attributes)
{
    /// <summary>The owning person's save uid, present only when one is confirmed.</summary>
    public uint? Uid { get; init; }
    /// <summary>Height in centimetres; zero when unset.</summary>
    public int HeightCm { get; init; }
    /// <summary>Body type 1-5 (skinny, under/medium/over built, stocky); zero when unset.</summary>
    public int BodyType { get; init; }
    /// <summary>Best role rating in possession.</summary>
    public int BestRoleRatingInPossession { get; init; }
    /// <summary>Best role rating out of possession.</summary>
    public int BestRoleRatingOutOfPossession { get; init; }
    /// <summary>Transfer value in pounds, when the file holds one.</summary>
    public int? TransferValueGbp { get; init; }
    /// <summary>The person's national-team call-up register block.</summary>
    public int CallUpRegister { get; init; }
    /// <summary>Caps at the person's main country, read from their own international block.</summary>
    public int? InternationalCaps { get; init; }
    /// <summary>Goals at the person's main country.</summary>
    public int? InternationalGoals { get; init; }
    /// <summary>The uid one past the identity stamp, when that is a person uid.</summary>
    public uint? StampUid { get; init; }
    /// <summary>The start of the following record, null at the run's end.</summary>
    public long? NextRecordStart { get; init; }
}

/// <summary>The reputation tuple a space dump lists in person id order.</summary>
public readonly record struct Reputations(int Home, int Current, int World)
{
    /// <inheritdoc/>
    public override string ToString() => $"home {Home}, current {Current}, world {World}";
}
