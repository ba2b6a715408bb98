using System.Text.Json.Serialization;

namespace IxreVia.Contracts;

/// <summary>Inclusive numeric bounds; null means open on that side.</summary>
public readonly record struct ValueRange(int? Min, int? Max = null)
{
    /// <summary>
    /// A range with both bounds null is unset, as is default(ValueRange), so IsEmpty ignores it.
    /// </summary>
    public bool IsSet => Min != null || Max != null;
}

/// <summary>
/// The one filter model, shared by the player list and the chart.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public sealed class PlayerFilter
{
    /// <summary>
    /// IsEmpty treats null, empty or whitespace-only text as unset for Search, Club and NameOrClub.
    /// </summary>
    public string? Search { get; set; }
    public string? Club { get; set; }
    public string? NameOrClub { get; set; }
    public bool HasNoClub { get; set; }
    public ValueRange Age { get; set; }
    public ValueRange CurrentAbility { get; set; }
    public ValueRange PotentialAbility { get; set; }
    public ValueRange Height { get; set; }
    public ValueRange Wage { get; set; }
    public ValueRange AskingPrice { get; set; }
    public ValueRange CurrentReputation { get; set; }
    public ValueRange WorldReputation { get; set; }
    public int? NationId { get; set; }
    /// <summary>
    /// Null means no constraint, while false is an active filter. The same holds for IsNewgen.
    /// </summary>
    public bool? IsGoalkeeper { get; set; }
    public bool? IsNewgen { get; set; }
    public bool ConfirmedNewgensOnly { get; set; }
    public long? NewAfterHolderId { get; set; }
    /// <summary>
    /// IsEmpty counts this only when it holds at least one id, so an empty collection is unset.
    /// </summary>
    public IReadOnlyCollection<long>? SeenHolderIds { get; set; }
    public int? Gender { get; set; }
    public bool? IsInLoadedLeague { get; set; }
    /// <summary>
    /// Unlike SeenHolderIds, any non-null value, even an empty collection, makes IsEmpty false.
    /// </summary>
    public IReadOnlyCollection<long>? UniqueIds { get; set; }
    public bool ScoutedOnly { get; set; }

    /// <summary>
    /// When true, the player grid shows projected attributes instead of raw imported ones.
    /// </summary>
    public bool UseProjectedAttributes { get; set; }

    /// <summary>
    /// Optional tactical-fit filter/sort: a position key, role ids and tactic index.
    /// </summary>
    public TacticalFitSpec? TacticalFit { get; set; }

    /// <summary>
    /// Keep only players whose tactical-fit rating is at least this value; only
    /// meaningful while <see cref="TacticalFit"/> is engaged.
    /// </summary>
    public int? MinTacticalFit { get; set; }

    /// <summary>
    /// Optional pair tactical-fit: rank by a target pair's averaged fit.
    /// </summary>
    public PairAverageSpec? PairAverage { get; set; }

    /// <summary>
    /// Squad-fit rank cap: keep only players whose role tactical-fit rank is at or below this value
    /// (rank 1 is the best-fitting player).
    /// </summary>
    public int? MaxSquadFitRank { get; set; }

    /// <summary>How the *JoinLikelihood column group resolves; see <see cref="JoinInterestKind"/>.</summary>
    public JoinInterestKind JoinLikelihoodKind { get; set; }

    /// <summary>
    /// Whether none of the filter criteria is set.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Search) && string.IsNullOrWhiteSpace(Club) && string.IsNullOrWhiteSpace(NameOrClub)
        && !HasNoClub && !Age.IsSet && !CurrentAbility.IsSet && !PotentialAbility.IsSet && !Height.IsSet
        && !Wage.IsSet && !AskingPrice.IsSet && !CurrentReputation.IsSet && !WorldReputation.IsSet
        && NationId == null && IsGoalkeeper == null && IsNewgen == null && NewAfterHolderId == null
        && SeenHolderIds is not { Count: > 0 } && Gender == null && UniqueIds == null && !ScoutedOnly && MinPositions.Count == 0 && AnyPositions.Count == 0
        && MinAttributes.Count == 0 && AttributeRanges.Count == 0 && AnyColumnMinimums.Count == 0 && NotNullColumns.Count == 0 && RequiredTraitBits.Count == 0
        && MaxSquadFitRank == null && JoinLikelihoodBands.Count == 0 && WorkPermitStatuses.Count == 0;

    /// <summary>Position key → minimum level.</summary>
    public Dictionary<string, int> MinPositions { get; } = new(StringComparer.Ordinal);
    /// <summary>Position key → level accepted at any value.</summary>
    public Dictionary<string, int> AnyPositions { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// These collections are get-only, so the class-level Populate handling lets System.Text.Json
    /// fill them in place. Keys compare ordinally, so they are case-sensitive.
    /// </summary>
    public Dictionary<string, int> MinAttributes { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// IsEmpty checks the entry count here, not IsSet. An entry with neither bound still makes the
    /// filter non-empty.
    /// </summary>
    public Dictionary<string, ValueRange> AttributeRanges { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> AnyColumnMinimums { get; } = new(StringComparer.Ordinal);
    public List<string> NotNullColumns { get; } = [];
    public List<int> RequiredTraitBits { get; } = [];
    // Allowlisted *JoinLikelihood bands.
    public List<string> JoinLikelihoodBands { get; } = [];
    /// <summary>Allowed work-permit statuses.</summary>
    public List<string> WorkPermitStatuses { get; } = [];
}

public sealed record SortSpec(string Column, bool Descending);

/// <summary>
/// Tactical-fit filter/sort spec. Holds a position key, in-/out-of-possession
/// role ids, and an optional tactic index.
/// </summary>
public sealed record TacticalFitSpec(string PositionKey, string InPossessionRoleId, string OutOfPossessionRoleId, int? TacticIndex = null);
