using System.Collections.ObjectModel;
using IxreVia.Contracts;
namespace IxreVia.ViewModels.Squad
{
    /// <summary>
    /// The drawable form of the squad's peak age calendar: one <see cref="SquadPeakRow"/> per
    /// slot, across a fixed run of consecutive calendar years.
    /// Everything here is presentation-free — colours and pixel positions belong to the view.
    /// </summary>
    public sealed record SquadPeakChart(IReadOnlyList<string> Years, IReadOnlyList<SquadPeakRow> Rows, bool IncludesTargets)
    {
        public static SquadPeakChart Empty { get; } = new SquadPeakChart(Array.Empty<string>(), Array.Empty<SquadPeakRow>(), IncludesTargets: false);
        /// <summary>Ten columns by default.</summary>
        public const int DefaultYears = 10;
        public bool HasRows => Rows.Count > 0;
        /// <summary>
        /// True when two charts would draw identically, so the view can skip assigning a rebuilt chart
        /// that changes nothing.
        /// </summary>
        public bool DrawsSameAs(SquadPeakChart other) =>
            IncludesTargets == other.IncludesTargets
            && Years.SequenceEqual(other.Years)
            && Rows.Count == other.Rows.Count
            && Rows.Zip(other.Rows).All(pair => SameRow(pair.First, pair.Second));
        /// <summary>
        /// Players are compared by reference. A rebuilt player object with identical data still
        /// counts as a change, so the chart is reassigned.
        /// </summary>
        private static bool SameRow(SquadPeakRow a, SquadPeakRow b) =>
            a.SlotKey == b.SlotKey
            && a.PositionKey == b.PositionKey
            && a.RoleLabel == b.RoleLabel
            && a.Title == b.Title
            && a.Coverage.SequenceEqual(b.Coverage)
            && a.Bars.Count == b.Bars.Count
            && a.Bars.Zip(b.Bars).All(pair =>
                ReferenceEquals(pair.First.Player, pair.Second.Player)
                && pair.First.Band == pair.Second.Band
                && pair.First.Title == pair.Second.Title
                && pair.First.Years.SequenceEqual(pair.Second.Years));
        /// <summary>
        /// With years at zero there are no labels, and building any bar then throws at labels[^1].
        /// A negative count makes Enumerable.Range throw.
        /// </summary>
        public static SquadPeakChart From(
            IReadOnlyList<SquadSlot> slots,
            ScoringPhase phase,
            DateOnly? saveDate,
            bool includeTargets,
            int years = DefaultYears)
        {
            // The labels follow the save date when there is one; without one they read Now, +1, +2 ...
            var labels = Enumerable.Range(0, years)
                .Select(n => saveDate is { } date ? (date.Year + n).ToString() : n == 0 ? "Now" : $"+{n}")
                .ToList();
            // One row per slot, in the legend's position order, then in the slots' own order.
            var order = SquadPositions.All.Select((p, i) => (p.PositionTypeName, i))
                .ToDictionary(x => x.PositionTypeName, x => x.i, StringComparer.Ordinal);
            // Slots whose position is not in the legend get int.MaxValue and sort last. Ties keep
            // the slots' original order.
            var rows = slots
                .Select((slot, index) => (slot, index))
                .OrderBy(x => order.GetValueOrDefault(x.slot.PositionFor(phase).PositionTypeName, int.MaxValue))
                .ThenBy(x => x.index)
                .Select(x => BuildRow(x.slot, phase, labels, includeTargets))
                .ToList();
            return new SquadPeakChart(labels, rows, includeTargets);
        }
        private static SquadPeakRow BuildRow(SquadSlot slot, ScoringPhase phase, IReadOnlyList<string> labels, bool includeTargets)
        {
            var position = slot.PositionFor(phase);
            // Now, then Next, then the transfer targets (when shown); each player gets one bar.
            var entries = slot.NowEntries.Concat(slot.NextEntries)
                .Concat(includeTargets ? slot.TransferEntries : new ObservableCollection<SquadSlotEntry>());
            var bars = new List<SquadPeakBar>();
            foreach (var entry in entries)
            {
                // Entries without a player are skipped, and so is a player who already has a bar.
                // Because Now is concatenated first, the first band wins: someone in both Now and
                // Next draws once, as Now.
                if (entry.Player is not { } player || bars.Any(b => b.Player.UniqueId == player.UniqueId))
                    continue;
                var ages = labels.Select((year, n) =>
                {
                    // Age goes up by one per column, so a 24-year-old over ten columns runs from
                    // 24 to 33.
                    var age = player.Age + n;
                    var stage = SquadPeakAges.StageAt(age);
                    var tip = stage == SquadAgeStage.None
                        ? $"{player.Name} · {year} · age {age}"
                        : $"{player.Name} · {year} · age {age} · {SquadPeakAges.Describe(stage)}";
                    return new SquadPeakCell(stage, tip);
                }).ToList();
                var heading = entry.Band switch
                {
                    SquadBand.Future => "Future",
                    SquadBand.Transfer => "Transfer target",
                    _ => "Now",
                };
                // With no save date and ten columns, a 24-year-old reads "age 24 now, 33 in +9".
                bars.Add(new SquadPeakBar(player, entry.Band, ages)
                {
                    Title = $"{player.Name} · {heading} · age {player.Age} now, {player.Age + labels.Count - 1} in {labels[^1]}",
                });
            }
            // The coverage line under the row: per year, the highest stage any of the row's players reaches,
            // naming those at their peak and those in their prime.
            var coverage = labels.Select((year, n) => CoverageCell(year, bars.Select(b => (b.Player.Name, b.Years[n].Stage)).ToList())).ToList();
            // The position key, role label and title all follow the phase, so the same slot can
            // draw differently in each phase.
            return new SquadPeakRow(slot.SlotKey, position.Key, slot.RoleLabelFor(phase), slot.RoleTitleFor(phase), bars, coverage);
        }
        private static SquadPeakCell CoverageCell(string year, IReadOnlyList<(string Name, SquadAgeStage Stage)> players)
        {
            // Max ranks stages by the enum's underlying values, so the declaration order of
            // SquadAgeStage is the ranking. A row with no bars reports None.
            var stage = players.Count > 0 ? players.Max(p => p.Stage) : SquadAgeStage.None;
            var atPeak = players.Where(p => p.Stage == SquadAgeStage.Peak).Select(p => p.Name).ToList();
            var inPrime = players.Where(p => p.Stage == SquadAgeStage.Prime).Select(p => p.Name).ToList();
            var parts = new List<string>(2);
            if (atPeak.Count > 0) parts.Add("at peak: " + string.Join(", ", atPeak));
            if (inPrime.Count > 0) parts.Add("in prime: " + string.Join(", ", inPrime));
            // A year whose players are all in other stages still reads as uncovered here.
            var summary = parts.Count > 0 ? $"{year} · " + string.Join(" · ", parts) : $"{year} · nobody in his prime";
            return new SquadPeakCell(stage, summary);
        }
    }
    /// <summary>One slot's row: its peak bars, then the coverage line beneath them.</summary>
    public sealed record SquadPeakRow(
        string SlotKey,
        string PositionKey,
        string RoleLabel,
        string Title,
        IReadOnlyList<SquadPeakBar> Bars,
        IReadOnlyList<SquadPeakCell> Coverage)
    {
        /// <summary>True when a year in this row is neither at anyone's peak nor in anyone's prime.</summary>
        public bool HasGap => Coverage.Any(c => c.Stage < SquadAgeStage.Prime);
    }
}
