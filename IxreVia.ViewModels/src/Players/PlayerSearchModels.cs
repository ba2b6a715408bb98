/*
 * Holds a player search as a record of text searches, list filters, numeric min/max ranges,
 * skill-band minimums and row and scope filters, next to a small chip record pairing a key and
 * text with a tier.
 */
using System.Collections.Generic;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so two snapshots with
/// identical filter contents are unequal unless they share the same collection instances; a
/// with-expression copy also shares those collections.
/// </summary>
public sealed record PlayerSearchSnapshot
{
    public string Search { get; init; } = "";
    public string ClubSearch { get; init; } = "";
    public bool HasNoClub { get; init; }
    public List<string> PositionFilters { get; init; } = new();
    public string? NationFilter { get; init; }
    public string? GenderFilter { get; init; }
    public List<string> TraitFilters { get; init; } = new();
    public int? WorstSquadFitRank { get; init; }
    public List<string> JoinLikelihoodBandFilters { get; init; } = new();
    public JoinInterestKind JoinInterestKind { get; init; }
    public List<string> WorkPermitFilters { get; init; } = new();
    public int MinAge { get; init; }
    /// <summary>
    /// Upper bounds start at fixed maxima (age 100, abilities 200, reputations 10000), while the
    /// height, wage and asking-price maxima stay at 0.
    /// </summary>
    public int MaxAge { get; init; } = 100;
    public int MinHeightCm { get; init; }
    public int MaxHeightCm { get; init; }
    public int MinCurrentAbility { get; init; }
    public int MaxCurrentAbility { get; init; } = 200;
    public int MinPotentialAbility { get; init; }
    public int MaxPotentialAbility { get; init; } = 200;
    public int MinWageGbpPerWeek { get; init; }
    public int MaxWageGbpPerWeek { get; init; }
    public int MinAskingPriceGbp { get; init; }
    public int MaxAskingPriceGbp { get; init; }
    public int MinCurrentReputation { get; init; }
    public int MaxCurrentReputation { get; init; } = 10000;
    public int MinWorldReputation { get; init; }
    public int MaxWorldReputation { get; init; } = 10000;
    public bool UseProjectedAttributes { get; init; }
    public int MinEffectiveCa { get; init; }
    public bool IncludeRetrainable { get; init; }
    public Dictionary<string, SkillBand> SkillBandMinimums { get; init; } = new();
    /// <summary>
    /// Unlike the other members, these two lists have public setters, so they can be replaced after
    /// construction.
    /// </summary>
    public List<string> DedicatedFilters { get; set; } = new();
    public List<string> IdentityFilters { get; set; } = new();
    public List<PlayerSearchRowSnapshot> AttributeFilters { get; init; } = new();
    public List<PlayerSearchRowSnapshot> ScoreFilters { get; init; } = new();
    public List<PlayerSearchScopeSnapshot> Scopes { get; init; } = new();
}

/// <summary>
/// As a positional record, two chips are equal when key, text and tier all match.
/// </summary>
public sealed record ProfileFilterChip(string Key, string Text, ProfileFilterTier Tier);
