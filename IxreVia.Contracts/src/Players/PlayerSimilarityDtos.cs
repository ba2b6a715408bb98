using IxreVia.Contracts;

namespace IxreVia.Contracts.Players;

/// <summary>
/// One attribute of a player's measured shape, expressed in sigmas rather than the raw rating.
/// </summary>
public sealed record AttributeResidualDto(string Attribute, double Sigmas);

/// <summary>
/// One attribute compared between the target's shape and a candidate's shape.
/// <see cref="Delta"/> is the candidate's sigmas minus the target's.
/// </summary>
public sealed record AttributeDifferenceDto(string Attribute, double TargetSigmas, double CandidateSigmas)
{
    /// <summary>
    /// Worked example: target 1.5 and candidate -0.5 give a Delta of -2.0, so a negative value
    /// means the candidate sits lower on this attribute. Delta is computed on each read and has no
    /// backing field, so record equality and deconstruction use only the three positional values.
    /// System.Text.Json still writes it out as a property because it is public and readable, but
    /// never reads it back in.
    /// </summary>
    public double Delta => CandidateSigmas - TargetSigmas;
}

/// <summary>
/// A player's strengths and weaknesses, each an attribute with its sigmas.
/// </summary>
public sealed record ShapeSignatureDto(
    IReadOnlyList<AttributeResidualDto> Strengths,
    IReadOnlyList<AttributeResidualDto> Weaknesses);

/// <summary>
/// How the target's shape signature compares with one candidate's, grouped into agreement
/// (<see cref="SharedStrengths"/> / <see cref="SharedWeaknesses"/>) and disagreement
/// (<see cref="Differences"/>).
/// </summary>
public sealed record ShapeComparisonDto(
    IReadOnlyList<AttributeResidualDto> SharedStrengths,
    IReadOnlyList<AttributeResidualDto> SharedWeaknesses,
    IReadOnlyList<AttributeDifferenceDto> Differences);

/// <summary>
/// One candidate in a similar-player search: its row, shape distances, score, positional
/// similarity, number of shared traits and the comparison of its shape with the target's.
/// </summary>
public sealed record SimilarPlayerDto(
    PlayerRow Row,
    double ShapeDistance,
    double WeightedShapeDistance,
    double Score,
    double PositionalSimilarity,
    int SharedTraits,
    ShapeComparisonDto Comparison)
{
    /// <summary>
    /// <see cref="Score"/> converted with <see cref="OutOf100(double)"/>.
    /// </summary>
    public int ScoreOutOf100 => OutOf100(Score);

    /// <summary>
    /// 100 - 40 * distance, clamped to [0, 100] and rounded.
    /// </summary>
    public static int OutOf100(double distance) =>
        (int)Math.Round(Math.Clamp(100.0 - 40.0 * distance, 0.0, 100.0));

    /// <summary>
    /// <see cref="WeightedShapeDistance"/> converted with <see cref="OutOf100(double)"/>.
    /// </summary>
    public int WeightedShapeOutOf100 => OutOf100(WeightedShapeDistance);

    /// <summary>
    /// <see cref="PositionalSimilarity"/>, clamped to [0, 1], on the 0–100 display scale.
    /// </summary>
    public int PositionalPercent =>
        (int)Math.Round(Math.Clamp(PositionalSimilarity, 0.0, 1.0) * 100.0);
}

/// <summary>
/// A page of similar players. Carries the target, its anchor position and its shape
/// signature back alongside the candidates.
/// </summary>
public sealed record SimilarPlayersPageDto(
    PlayerRow Target,
    string AnchorPositionKey,
    string AnchorPositionName,
    ShapeSignatureDto TargetSignature,
    IReadOnlyList<SimilarPlayerDto> Players,
    int CandidatesConsidered,
    bool LevelApplied,
    string MatchEngineModel);
