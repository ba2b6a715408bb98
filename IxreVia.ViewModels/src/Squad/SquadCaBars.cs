namespace IxreVia.ViewModels.Squad;

using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;

/// <summary>
/// One slot's shared bar range: the low/high end of the axis, plus the
/// current, projected and best-in-league effective CAs to plot. Any input may
/// be absent and is simply left off the bar.
/// </summary>
public sealed record SquadCaBar(
    int? Current,
    int? Projected,
    int? LeagueBest,
    int Min,
    int Max)
{
    /// <summary>
    /// The strongest transfer-list candidate, by the CA it scores here. Held
    /// apart from <see cref="Projected"/> so the chart can show the two
    /// outcomes separately.
    /// </summary>
    public int? Planned { get; init; }

    /// <summary>
    /// Who <see cref="Planned"/> is — the one planned move, named on the same
    /// bar it lifts.
    /// </summary>
    public string? PlannedName { get; init; }

    /// <summary>
    /// Who <see cref="Projected"/> is — the best name among the slot's current
    /// and next entries.
    /// </summary>
    public string? ProjectedName { get; init; }

    /// <summary>
    /// The best youth target's effective CA on this slot, set only while
    /// projecting and only when it beats the current CA.
    /// </summary>
    public int? ProjectedTarget { get; init; }

    /// <summary>
    /// Who <see cref="ProjectedTarget"/> is — the player this target reads off,
    /// carried apart from <see cref="LeagueBest"/> because they need not be the
    /// same man.
    /// </summary>
    public string? ProjectedTargetName { get; init; }
}

/// <summary>
/// All slots share one axis so bars compare across positions; its ends come from every plotted
/// value of every slot.
/// </summary>
public static class SquadCaBars
{
    /// <summary>
    /// Margin added to each bar's lowest/highest value before rounding to the
    /// axis, so no score ever sits on either end of the track.
    /// </summary>
    private const double BarMarginShare = 0.15;

    /// <summary>
    /// The smallest margin ever added on each side of the axis.
    /// </summary>
    private const double MinAxisSpan = 5;

    /// <summary>
    /// Builds every slot's bar on one shared axis spanning all plotted CAs.
    /// </summary>
    public static IReadOnlyDictionary<SquadSlot, SquadCaBar> For(
        IEnumerable<SquadSlot> slots,
        ScoringPhase phase,
        bool project)
    {
        var ranges = slots
            .Select(slot =>
            {
                // The position depends on the phase, so one slot can score differently from phase
                // to phase.
                var position = slot.PositionFor(phase);

                // Max over nullable ints skips nulls and gives null when no entry has a player or
                // a score, which leaves Current off the bar.
                int? current = slot.NowEntries
                    .Where(e => e.Player is not null)
                    .Select(e => SquadScoring.EffectiveCa(e.Player!.Perspective(false), position))
                    .Max();

                (string? Name, int? Ca) projected = project
                    ? Best(slot.NowEntries.Concat(slot.NextEntries), position, projected: true, familiar: true)
                    : default;

                // The plan reads a CA too, on the same bar; it is kept apart
                // from `projected`.
                var planned = Best(
                    slot.TransferEntries.Where(e => !e.IsFutureSeason),
                    position,
                    projected: false);

                // Youth targets are only read while projecting.
                (string? Name, int? Ca) target = project
                    ? Best(slot.YouthTargetEntries, position, projected: true, familiar: true)
                    : default;

                // A missing current counts as zero here, and a null or tied candidate compares
                // false, so each extra marker is kept only when it strictly beats the holder.
                return (Slot: slot,
                    Current: current,
                    Entrant: projected.Ca > current.GetValueOrDefault() ? projected : default,
                    Planned: planned.Ca > current.GetValueOrDefault() ? planned : default,
                    Target: target.Ca > current.GetValueOrDefault() ? target : default,
                    LeagueBest: slot.LeagueSpreadFor(phase)?.Top.EffectiveCa);
            })
            .ToList();

        // OfType<int> drops absent values, so they neither widen the axis nor reach Min and Max.
        var all = ranges.SelectMany(f => new[]
        {
            f.Current, f.Entrant.Ca, f.Planned.Ca, f.Target.Ca, f.LeagueBest,
        })
            .OfType<int>()
            .ToList();

        // Min and Max throw on an empty sequence, so with nothing to plot no bars are built.
        if (all.Count == 0)
        {
            return new Dictionary<SquadSlot, SquadCaBar>();
        }

        var lowest = all.Min();
        var highest = all.Max();

        var (min, max) = Scale(lowest, highest);

        // ToDictionary throws if the same slot appears twice in the input.
        return ranges.ToDictionary(
            f => f.Slot,
            f => new SquadCaBar(f.Current, f.Entrant.Ca, f.LeagueBest, min, max)
            {
                Planned = f.Planned.Ca,
                PlannedName = f.Planned.Name,
                ProjectedName = f.Entrant.Name,
                ProjectedTarget = f.Target.Ca,
                ProjectedTargetName = f.Target.Name,
            });
    }

    /// <summary>
    /// The named player this slot's best swap reads off — the entry with the
    /// highest effective CA, carried with its name rather than dropped, so
    /// every caller can say who it means.
    /// </summary>
    /// <remarks>
    /// <paramref name="familiar"/> reads every entry as though already natural
    /// in the position.
    /// </remarks>
    private static (string? Name, int? Ca) Best(
        IEnumerable<SquadSlotEntry> entries, SquadPositionOption position, bool projected,
        bool familiar = false) =>
        entries
            .Where(e => e.Player is not null)
            .Select(e => (e.Player!.Name, familiar
                ? SquadScoring.EffectiveCaIfFamiliar(e.Player.Perspective(projected), position)
                : SquadScoring.EffectiveCa(e.Player.Perspective(projected), position)))
            .Where(e => e.Item2.HasValue)
            .OrderByDescending(e => e.Item2)
            .FirstOrDefault();

    /// <summary>
    /// Pads both ends and snaps outward to multiples of five. For 120..160 the span is 40 and the
    /// margin is max(5, 6) = 6, giving 110..170. Equal ends of 100 give 95..105.
    /// </summary>
    public static (int Min, int Max) Scale(int lowest, int highest)
    {
        var span = highest - lowest;
        var margin = Math.Max(MinAxisSpan, span * BarMarginShare);

        // Only the low end is clamped at zero; the high end has no ceiling.
        var min = Math.Max(0, (int)Math.Floor((lowest - margin) / 5) * 5);
        var max = (int)Math.Ceiling((highest + margin) / 5) * 5;

        return (min, max);
    }
}
