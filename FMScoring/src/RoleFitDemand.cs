/*
 * Holds one demand vector per role and phase, plus a set that indexes the same vectors by column
 * name and by group number.
 */
using IxreVia.Contracts;
using FMTools.MatchEngine;

namespace FMScoring;

// One authored vector per role/phase. Family equivalence is recorded, never assumed as identity.
public sealed record RoleFitDemandVector(
    string PositionKey,
    ScoringPhase Phase,
    string RoleId,
    string Column,
    IReadOnlyList<int> SkillIndexes,
    double[] Shape,
    double[] Unit,
    double Norm,
    bool IsScored,
    string FamilyRoleId)
{
    /// <summary>
    /// A role represents its family only when its family id is ordinally equal to its own id.
    /// </summary>
    public bool IsFamilyRepresentative => string.Equals(FamilyRoleId, RoleId, StringComparison.Ordinal);
}

public sealed class RoleFitDemandSet
{
    private readonly Dictionary<string, RoleFitDemandVector> _byColumn;
    private readonly IReadOnlyList<RoleFitDemandVector>[] _byGroup;

    internal RoleFitDemandSet(MatchEngineModelIdentity identity, IReadOnlyList<RoleFitDemandVector> all, IReadOnlyList<RoleFitDemandVector>[] byGroup)
    {
        Identity = identity;
        All = all;
        _byGroup = byGroup;
        // ToDictionary throws on a repeated key, so every vector's column must be unique.
        _byColumn = all.ToDictionary(vector => vector.Column, StringComparer.Ordinal);
    }

    public MatchEngineModelIdentity Identity { get; }
    public IReadOnlyList<RoleFitDemandVector> All { get; }
    /// <summary>
    /// An unknown column gives null.
    /// </summary>
    public RoleFitDemandVector For(string column) => _byColumn.GetValueOrDefault(column);
    /// <summary>
    /// The group number is not range-checked here, so a value outside the array throws.
    /// </summary>
    public IReadOnlyList<RoleFitDemandVector> ForGroup(int group) => _byGroup[group];
}
