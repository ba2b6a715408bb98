using System;
using System.Collections.Generic;

namespace FMDatabase;

/// <summary>
/// Whether a list treats one particular nation, and which members put it there
/// rather than the list itself naming the nation.
/// </summary>
public readonly record struct NationTreatment(bool Treated, string? Reason)
{
    public static NationTreatment No { get; } = new(false, null);
}

/// <summary>
/// The game file's own treatment lists, asked with the game's own matching
/// rules.
/// </summary>
public sealed class NationTreatmentIndex
{
    /// <summary>
    /// Rules are grouped per owner and list in input order, and that order decides which reason
    /// Treats reports.
    /// </summary>
    private readonly Dictionary<(int Owner, NationTreatmentList List), List<NationForeignRule>> _rules = new();
    private readonly Dictionary<int, List<NationAgreementMembership>> _membershipsByNation = new();
    private readonly Dictionary<int, NationPlacement> _placements = new();

    public NationTreatmentIndex(
        IEnumerable<NationForeignRule> rules,
        IEnumerable<NationAgreementMembership> agreements,
        IEnumerable<NationPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(agreements);
        ArgumentNullException.ThrowIfNull(placements);

        foreach (var rule in rules)
        {
            var key = (rule.OwnerNationId, rule.List);
            if (!_rules.TryGetValue(key, out var bucket))
                _rules[key] = bucket = new List<NationForeignRule>();
            bucket.Add(rule);
        }
        foreach (var membership in agreements)
        {
            if (!_membershipsByNation.TryGetValue(membership.NationId, out var bucket))
                _membershipsByNation[membership.NationId] = bucket = new List<NationAgreementMembership>();
            bucket.Add(membership);
        }
        // A later placement for the same nation replaces an earlier one.
        foreach (var placement in placements)
            _placements[placement.NationId] = placement;
    }

    public static NationTreatmentIndex Empty { get; } = new(
        Array.Empty<NationForeignRule>(),
        Array.Empty<NationAgreementMembership>(),
        Array.Empty<NationPlacement>());

    /// <summary>
    /// Placements are not counted, so an index holding only placements is still empty.
    /// </summary>
    public bool IsEmpty => _rules.Count == 0 && _membershipsByNation.Count == 0;

    /// <summary>Whether the file carries the list at all for this owner.</summary>
    public bool HasList(int ownerNationId, NationTreatmentList list)
        => _rules.ContainsKey((ownerNationId, list));

    /// <summary>The owner's rules on the list, or none when the file carries no such list.</summary>
    public IReadOnlyList<NationForeignRule> Rules(int ownerNationId, NationTreatmentList list)
        => _rules.TryGetValue((ownerNationId, list), out var bucket) ? bucket : new List<NationForeignRule>();

    /// <summary>
    /// Whether the nation sits inside the agreement on this date, by its own
    /// join and leave dates.
    /// </summary>
    public bool IsInAgreement(int nationId, int agreementId, DateOnly date)
    {
        if (!_membershipsByNation.TryGetValue(nationId, out var bucket))
            return false;
        foreach (var membership in bucket)
        {
            // Any one membership row whose own dates cover the date is enough.
            if (membership.AgreementId == agreementId && membership.AppliesOn(date))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the owner's list puts the named subject among its foreigners on
    /// the date, and which member put it there.
    /// </summary>
    public NationTreatment Treats(int ownerNationId, int subjectNationId, NationTreatmentList list, DateOnly date)
    {
        // With no list for the owner nothing is treated, so IsNonEuropeanUnion then answers true
        // for any player outside agreement 0.
        if (!_rules.TryGetValue((ownerNationId, list), out var bucket))
            return NationTreatment.No;

        string? reason = null;
        foreach (var rule in bucket)
        {
            if (!rule.AppliesOn(date))
                continue;
            // An exclusion on any rule applying on the date wins, even after an earlier rule
            // matched, which is why the loop keeps going once a reason is found.
            if (rule.ExcludedNationId == subjectNationId)
                return new NationTreatment(false, $"excluded by name from {list}");
            // Only the first matching rule's reason is kept.
            if (reason != null)
                continue;
            // Within one rule a direct name is checked before region, continent and agreement, and
            // only the first of these that matches is reported.
            if (rule.NationId == subjectNationId)
            {
                reason = "named directly";
            }
            else if (rule.RegionId is int region && _placements.TryGetValue(subjectNationId, out var inRegion) && inRegion.RegionId == region)
            {
                reason = $"region {region}";
            }
            else if (rule.ContinentId is int continent && _placements.TryGetValue(subjectNationId, out var onContinent) && onContinent.ContinentId == continent)
            {
                reason = $"continent {continent}";
            }
            else if (rule.AgreementId is int agreement && IsInAgreement(subjectNationId, agreement, date))
            {
                reason = $"agreement {agreement}";
            }
        }
        return reason == null ? NationTreatment.No : new NationTreatment(true, reason);
    }

    /// <summary>
    /// The game's own question: Is the player from a nation "NON European Union"
    /// to the club, on the date?
    ///
    /// It tests the player's own membership of agreement 0, and then the
    /// owner's NEFR-list rules.
    /// </summary>
    public bool IsNonEuropeanUnion(int clubNationId, int playerNationId, DateOnly date)
    {
        // Membership of agreement 0 on the date settles the answer before the club nation's list
        // is read.
        if (IsInAgreement(playerNationId, 0, date))
            return false;
        // A player the NEFR list treats is not non-EU, while one it excludes by name or does not
        // reach is.
        return !Treats(clubNationId, playerNationId, NationTreatmentList.Nefr, date).Treated;
    }
}
