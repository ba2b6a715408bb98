using System.Buffers.Binary;

namespace FMDatabase.Save;

/// <summary>
/// Each team's tactic and who played where in a saved match.
/// </summary>
/// <remarks>
/// <para>A side's tactic is found by its formation's shape. The match's own saved tactics are tried
/// first, then the game's presets. A player whose position the side's tactic does not hold is read
/// from a fallback tactic instead.</para>
/// <para>A preset shape that two presets share is set aside.</para>
/// </remarks>
public static class SaveMatchRoleReader
{
    /// <summary>
    /// With six match tactics, side 0 takes indices 0–2 and side 1 takes 3–5.
    /// </summary>
    const int TacticsPerSide = 3;

    /// <summary>
    /// The matches in <paramref name="image"/>'s <c>match_stats_cfg*</c> entry, read against the presets in its
    /// <c>tactics_man*</c> entry. <paramref name="team"/> narrows the matches to ones <paramref name="team"/> played in.
    /// </summary>
    /// <remarks>An image without a match stats entry gives an empty list.</remarks>
    public static IReadOnlyList<SaveMatchRoles> Read(SaveContainer.Image image, uint? team = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        var entries = SaveContainer.Walk(image.Directory);
        // Only the first entry in walk order with this prefix is read; the same applies to the
        // presets.
        var preset = entries.FirstOrDefault(e =>
            e.Name.StartsWith("match_stats_cfg", StringComparison.Ordinal));
        if (preset is null)
            return Array.Empty<SaveMatchRoles>();

        var manTactics = entries.FirstOrDefault(e =>
            e.Name.StartsWith("tactics_man", StringComparison.Ordinal));
        var presets = manTactics is null
            ? Array.Empty<SavedTactic>()
            : Presets(SaveContainer.ReadEntry(image, manTactics.Name));

        return Read(SaveContainer.ReadEntry(image, preset.Name), presets, team);
    }

    /// <summary>
    /// The preset tactics in <paramref name="tacticsMan"/>, every one of them, shared shapes included.
    /// </summary>
    public static IReadOnlyList<SavedTactic> Presets(byte[] tacticsMan)
    {
        ArgumentNullException.ThrowIfNull(tacticsMan);
        return SaveTacticReader.ReadAll(tacticsMan).Select(t => t.Tactic).Where(t => t.IsPreset)
            .ToList();
    }

    /// <summary>
    /// Decodes <paramref name="matchStats"/>: both sides' formations and tactics, and who played where.
    /// </summary>
    public static IReadOnlyList<SaveMatchRoles> Read(
        byte[] matchStats, IReadOnlyList<SavedTactic> presets, uint? team = null)
    {
        ArgumentNullException.ThrowIfNull(matchStats);
        ArgumentNullException.ThrowIfNull(presets);

        // The formations that exactly one preset names.
        var byShape = presets.GroupBy(Shape)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        var matches = new List<SaveMatchRoles>();
        SaveMatchSheetReader.EachMatch(matchStats, (id, f) =>
        {
            // Matches whose two sides cannot be read are skipped.
            if (SaveMatchSheetReader.Sides(f) is not { } head)
                return;
            if (team is { } t && head.Home != t && head.Away != t)
                return;

            var all = SaveTacticReader.ReadAll(f);
            var home = SaveMatchSheetReader.RecordOffsets(f, head.TeamsEnd, 0);
            var away = SaveMatchSheetReader.RecordOffsets(f, head.TeamsEnd, 1);
            // A match is dropped only when neither side has records. One side may have none and
            // still be kept.
            if (home.Count == 0 && away.Count == 0)
                return;

            // Only the tactics after the first record belong to the match.
            var firstRecord = Math.Min(home.Count > 0 ? home[0] : int.MaxValue, away.Count > 0 ? away[0] : int.MaxValue);
            // Strictly after: a tactic at the first record's own offset is left out.
            var tactics = all.Where(t => t.Offset > firstRecord).Select(t => t.Tactic).ToList();

            matches.Add(new SaveMatchRoles(
                id,
                head.Season,
                head.CompetitionId,
                FullMatch: tactics.Count > 0,
                Home: Side(f, head.Home, home, Group(tactics, 0), byShape),
                Away: Side(f, head.Away, away, Group(tactics, 1), byShape)));
        });
        return matches;
    }

    // With six tactics each side has its own three; otherwise both sides share the list.
    private static IReadOnlyList<SavedTactic> Group(List<SavedTactic> tactics, int side) =>
        tactics.Count == TacticsPerSide * 2 ? tactics.GetRange(side * TacticsPerSide, TacticsPerSide) : tactics;

    /// <summary>
    /// One side of the match. <paramref name="own"/> is the tactics that side saved; <paramref name="presets"/>
    /// maps formation shapes to the game's presets.
    /// </summary>
    private static SaveMatchRoleSide Side(
        System.ReadOnlySpan<byte> f, uint team, List<int> records,
        IReadOnlyList<SavedTactic> own, Dictionary<string, SavedTactic> presets)
    {
        // One rating offset serves all of this side's records.
        var ratingAt = SaveMatchSheetReader.RatingOffset(f, records);
        var positions = new List<uint>(11);
        var finishers = new List<uint>(11);
        foreach (var record in records)
        {
            var (start, end) = SaveMatchSheetReader.PositionMasks(f, record);
            if (start != 0)
                positions.Add(start);
            // A finisher is a player still on the pitch at the end: he has an end position and no
            // off minute.
            if (end != 0 && SaveMatchSheetReader.OffMinute(f, record) is null)
                finishers.Add(end);
        }

        // Shape is empty unless exactly eleven players had a start position.
        var shape = Shape(positions);

        // The saved tactic whose formation this is, or else the game's preset of it.
        SavedTactic? preset = null;
        var tactic = own.FirstOrDefault(t => Shape(t) == shape);
        // None when neither an own tactic nor a unique preset has this shape; the tactic is then
        // null.
        var source = tactic is not null ? MatchRoleSource.Tactic
            : presets.TryGetValue(shape, out preset) ? MatchRoleSource.Preset
            : MatchRoleSource.None;
        tactic ??= preset;

        // The fallback: a tactic of this side's which holds every finisher's position, or else the only
        // preset that does.
        var (fallback, fallbackSource) = (tactic, source);
        // Holds is false when there are no finishers, so such a side always ends with no fallback,
        // even when its formation matched.
        if (tactic is null || !Holds(tactic, finishers))
        {
            // Own tactics are tried first. A preset is used only when exactly one holds every
            // finisher, since two or more would be ambiguous.
            var covering = own.FirstOrDefault(t => Holds(t, finishers));
            var other = covering is null
                ? presets.Values.Where(t => Holds(t, finishers)).ToList() is [var one] ? one : null
                : null;
            (fallback, fallbackSource) = covering is not null ? (covering, MatchRoleSource.Tactic)
                : other is not null ? (other, MatchRoleSource.Preset)
                : (null, MatchRoleSource.None);
        }

        var players = new List<SaveMatchRolePlayer>(records.Count);
        foreach (var record in records)
        {
            var (start, end) = SaveMatchSheetReader.PositionMasks(f, record);
            var played = start != 0 || end != 0;

            // A starter, or a substitute whose end position the side's tactic holds, is read from that
            // tactic; anyone else from the fallback.
            var (used, role) = (start != 0 || tactic is not null && SlotAt(tactic, end) is not null)
                ? (tactic, source)
                : (fallback, fallbackSource);
            // A starter's slot is found by his start position and a substitute's by his end
            // position. A player who never played gets no slot, whatever tactic applies.
            var slot = used is null || !played ? null : SlotAt(used, start != 0 ? start : end);
            // Out-of-possession details come only from the side's own saved tactic, never a
            // preset. The slot's index must be 0–10 because it points into that tactic's eleven
            // slots.
            var outOfPossession = slot is { OutOfPossessionSlot: >= 0 and < 11 } && role == MatchRoleSource.Tactic
                ? used!.Slots[slot.OutOfPossessionSlot] : null;
            // The person row is four little-endian bytes at record+1 and the shirt is the byte at
            // record+5. The on minute is set only for substitutes who came on.
            players.Add(new SaveMatchRolePlayer(
                BinaryPrimitives.ReadUInt32LittleEndian(f[(record + 1)..]),
                f[record + 5],
                start,
                end,
                played ? BinaryPrimitives.ReadUInt16LittleEndian(f[(record + ratingAt)..]) : null,
                start == 0 && played ? SaveMatchSheetReader.OnMinute(f, record) : null,
                played ? SaveMatchSheetReader.OffMinute(f, record) : null,
                slot?.InPossessionRole,
                outOfPossession?.OutOfPossessionPosition,
                outOfPossession?.OutOfPossessionRole,
                slot is null ? MatchRoleSource.None : role));
        }
        // The side's tactic name and source come from the formation match, not from any fallback.
        return new SaveMatchRoleSide(team, tactic?.Name, source, players);
    }

    /// <summary>True when <paramref name="tactic"/> names every finisher's position, each one on its own slot.</summary>
    static bool Holds(SavedTactic tactic, List<uint> positions) =>
        positions.Count > 0 && positions.All(p => SlotAt(tactic, p) is not null) &&
        positions.Distinct().Count() == positions.Count;

    static SavedTacticSlot? SlotAt(SavedTactic tactic, uint position) =>
        tactic.Slots.FirstOrDefault(s => s.InPossessionPosition == position);

    /// <summary>
    /// A formation's shape, as the eleven position numbers sorted; empty unless there are eleven.
    /// </summary>
    static string Shape(SavedTactic tactic) => Shape(tactic.Slots.Select(s => s.InPossessionPosition).ToList());

    /// <summary>
    /// Order sorts numerically, so positions 10 and 2 appear as "2,10", and the same eleven
    /// positions give the same shape in any order.
    /// </summary>
    static string Shape(List<uint> positions) =>
        positions.Count == 11 ? string.Join(',', positions.Order()) : string.Empty;
}

/// <summary>
/// One match's formations and tactics, and who played where.
/// </summary>
/// <param name="FullMatch">Whether the match saved tactics after its first record.</param>
public sealed record SaveMatchRoles(
    uint Id,
    int Season,
    uint? CompetitionId,
    bool FullMatch,
    SaveMatchRoleSide Home,
    SaveMatchRoleSide Away);

/// <summary>
/// A player in a match: his person row, shirt, start and end positions, rating, and minutes on and off.
/// </summary>
public sealed record SaveMatchPlayer(
    uint PersonRow,
    int Shirt,
    int StartPosition,
    int EndPosition,
    int? RatingX100,
    int? OnMinute,
    int? OffMinute)
{
    /// <summary>True when the manager named the player in the starting eleven.</summary>
    public bool Started => StartPosition != 0;

    /// <summary>True if the player was on the pitch at all.</summary>
    public bool Played => StartPosition != 0 || EndPosition != 0;
}
