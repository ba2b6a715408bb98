/*
 * Turns a saved 11-slot tactic into eleven pitch panels, each showing where a player stands and
 * which role they play in and out of possession. Build sorts the slots by Slot and looks up each
 * slot's position masks in Positions to get a row and column. It names the roles after stripping
 * duty bits, and Places spreads each row across the pitch separately for each phase. Phase then
 * checks every role name against the roles SquadPositions offers for that position type. Any slot
 * count other than eleven, or any position mask without an entry, makes the whole result null.
 */
using IxreVia.Contracts;
using static IxreVia.Contracts.ScoringPhase;

namespace IxreVia.ViewModels.Squad;

/// <summary>Draws a tactic's saved lineup into its own pitch order.</summary>
public static class SquadTacticImport
{
  // Clears the duty bits from a role mask before it is looked up in the role tables.
  private const ulong DutyMask = ~0x0000_0004_06E0_0000UL;

  private const int NoSlot = 255;

  /// <summary>
  /// Ordered from own goal forwards; Depth, PositionTypeName and Label switch on it, and Places
  /// groups players into pitch lines by it.
  /// </summary>
  private enum Row { Keeper, Defence, Holding, Midfield, Attacking, Forward }

  /// <summary>
  /// The row and column each position mask stands for.
  /// </summary>
  private static readonly Dictionary<ulong, (Row Row, int Column)> Positions = new()
  {
    [1] = (Row.Keeper, 2),
    [0x0000_0008] = (Row.Defence, 0),
    [0x0010_0010] = (Row.Defence, 1),
    [0x0000_0010] = (Row.Defence, 2),
    [0x0020_0010] = (Row.Defence, 3),
    [0x0000_0004] = (Row.Defence, 4),
    [0x0000_0040] = (Row.Holding, 0),
    [0x0010_0080] = (Row.Holding, 1),
    [0x0000_0080] = (Row.Holding, 2),
    [0x0020_0080] = (Row.Holding, 3),
    [0x0000_0020] = (Row.Holding, 4),
    [0x0000_0200] = (Row.Midfield, 0),
    [0x0010_0400] = (Row.Midfield, 1),
    [0x0000_0400] = (Row.Midfield, 2),
    [0x0020_0400] = (Row.Midfield, 3),
    [0x0000_0100] = (Row.Midfield, 4),
    [0x0000_1000] = (Row.Attacking, 0),
    [0x0010_2000] = (Row.Attacking, 1),
    [0x0000_2000] = (Row.Attacking, 2),
    [0x0020_2000] = (Row.Attacking, 3),
    [0x0000_0800] = (Row.Attacking, 4),
    [0x0001_0000] = (Row.Forward, 0),
    [0x0010_4000] = (Row.Forward, 1),
    [0x0000_4000] = (Row.Forward, 2),
    [0x0020_4000] = (Row.Forward, 3),
    [0x0000_8000] = (Row.Forward, 4),
  };

  /// <summary>
  /// The in-possession roles the bracket holds, named as CA names them.
  /// </summary>
  private static readonly Dictionary<ulong, string> InPossessionRoles = new()
  {
    [1UL << 0] = "Goalkeeper",
    [1UL << 1] = "CentreBack",
    [1UL << 2] = "FullBack",
    [1UL << 3] = "WingBack",
    [1UL << 4] = "DefensiveMidfielder",
    [1UL << 5] = "CentralMidfielder",
    [1UL << 6] = "WideMidfielder",
    [1UL << 7] = "Winger",
    [1UL << 9] = "AttackingMidfielder",
    [1UL << 10] = "DeepLyingForward",
    [1UL << 11] = "CentreForward",
    [1UL << 12] = "BallPlayingGoalkeeper",
    [1UL << 14] = "AdvancedCentreBack",
    [1UL << 15] = "DeepLyingPlaymaker",
    [1UL << 16] = "BoxToBoxMidfielder",
    [1UL << 17] = "AdvancedPlaymaker",
    [1UL << 18] = "TargetForward",
    [1UL << 19] = "Poacher",
    [1UL << 20] = "CompleteForward",
    [1UL << 24] = "BallPlayingCentreBack",
    [1UL << 27] = "InsideForward",
    [1UL << 28] = "BallWinningMidfielder",
    [1UL << 29] = "NoNonsenseCentreBack",
    [1UL << 30] = "DefensiveWinger",
    [1UL << 31] = "ChannelForward",
    [1UL << 32] = "FreeRole",
    [1UL << 33] = "Anchor",
    [1UL << 35] = "HalfBack",
    [1UL << 36] = "NoNonsenseFullBack",
    [1UL << 37] = "Enganche",
    [1UL << 38] = "AdvancedWingBack",
    [1UL << 39] = "Regista",
    [1UL << 40] = "FalseNine",
    [1UL << 41] = "SecondStriker",
    [1UL << 42] = "WideTargetForward",
    [1UL << 43] = "PlaymakingWinger",
    [1UL << 44] = "InsideWingBack",
    [1UL << 45] = "WideForward",
    [1UL << 46] = "BoxToBoxPlaymaker",
    [1UL << 47] = "Mezzala",
    [1UL << 48] = "WideCentralMidfielder",
    [1UL << 49] = "InsideWinger",
    [1UL << 50] = "SegundoVolante",
    [1UL << 51] = "WideCentreBack",
    [1UL << 52] = "InsideFullBack",
    [1UL << 53] = "NoNonsenseGoalkeeper",
    [1UL << 54] = "OverlappingCentreBack",
    [1UL << 55] = "PlaymakingWingBack",
    [1UL << 56] = "ChannelMidfielder",
    [1UL << 57] = "MidfieldPlaymaker",
  };

  /// <summary>
  /// The defensive roles the bracket holds, named as CA names them.
  /// </summary>
  private static readonly Dictionary<ulong, string> OutOfPossessionRoles = new()
  {
    [1UL << 0] = "Goalkeeper",
    [1UL << 1] = "SweeperKeeper",
    [1UL << 2] = "LineKeeper",
    [1UL << 3] = "CentreBack",
    [1UL << 4] = "StoppingCentreBack",
    [1UL << 5] = "CoveringCentreBack",
    [1UL << 6] = "WideCentreBack",
    [1UL << 7] = "StoppingWideCentreBack",
    [1UL << 8] = "CoveringWideCentreBack",
    [1UL << 9] = "FullBack",
    [1UL << 10] = "PressingFullBack",
    [1UL << 11] = "HoldingFullBack",
    [1UL << 12] = "WingBack",
    [1UL << 13] = "PressingWingBack",
    [1UL << 14] = "HoldingWingBack",
    [1UL << 15] = "DefensiveMidfielder",
    [1UL << 16] = "DroppingDefensiveMidfielder",
    [1UL << 17] = "PressingDefensiveMidfielder",
    [1UL << 18] = "ScreeningDefensiveMidfielder",
    [1UL << 19] = "WideCoverDefensiveMidfielder",
    [1UL << 20] = "CentralMidfielder",
    [1UL << 27] = "PressingCentralMidfielder",
    [1UL << 28] = "ScreeningCentralMidfielder",
    [1UL << 29] = "WideCoverCentralMidfielder",
    [1UL << 30] = "AttackingMidfielder",
    [1UL << 31] = "TrackingAttackingMidfielder",
    [1UL << 32] = "CentralOutletAttackingMidfielder",
    [1UL << 33] = "SplittingOutletAttackingMidfielder",
    [1UL << 35] = "WideMidfielder",
    [1UL << 36] = "TrackingWideMidfielder",
    [1UL << 37] = "WideOutletWideMidfielder",
    [1UL << 38] = "Winger",
    [1UL << 39] = "TrackingWinger",
    [1UL << 40] = "InsideOutletWinger",
    [1UL << 41] = "WideOutletWinger",
    [1UL << 42] = "CentreForward",
    [1UL << 43] = "TrackingCentreForward",
    [1UL << 44] = "CentralOutletCentreForward",
    [1UL << 45] = "SplittingOutletCentreForward",
  };

  /// <summary>
  /// The roles the app calls differently.
  /// </summary>
  private static readonly Dictionary<string, string> AppRoleNames = new(StringComparer.Ordinal)
  {
    ["SweeperKeeper"] = "SweeperGoalkeeper",
    ["LineKeeper"] = "LineHoldingGoalkeeper",
    ["WideCoverDefensiveMidfielder"] = "WideCoveringDefensiveMidfielder",
    ["WideCoverCentralMidfielder"] = "WideCoveringCentralMidfielder",
  };

  /// <summary>The eleven panels a saved tactic draws, or ``null`` when it is not an 11v11 tactic.</summary>
  public static IReadOnlyList<SquadTacticPanel>? Build(IReadOnlyList<SavedTacticSlotDto> slots)
  {
    // Every later step assumes exactly eleven entries, because the arrays are fixed at 11 and
    // OutOfPossessionSlot is range-checked against 11.
    if (slots.Count != 11)
    {
      return null;
    }

    // After sorting, a slot's place in this list is its panel index, and OutOfPossessionSlot
    // indexes into this same sorted list.
    var eleven = slots.OrderBy(s => s.Slot).ToList();
    var ip = new (Row Row, int Column, string Role)[11];
    var oop = new (Row Row, int Column, string Role)[11];
    for (var i = 0; i < 11; i++)
    {
      var slot = eleven[i];
      // The out-of-possession half comes from the paired slot when its index is 0 to 10, so the
      // player can take another slot's defensive spot. Any other value, such as -1, falls back to
      // the slot itself.
      var pairGet = slot.OutOfPossessionSlot is >= 0 and < 11
        ? eleven[slot.OutOfPossessionSlot]
        : slot;
      // A single unmatched mask in either phase discards the whole tactic rather than drawing a
      // partial lineup.
      if (!Positions.TryGetValue((ulong)slot.InPossessionPosition, out var at)
          || !Positions.TryGetValue((ulong)pairGet.OutOfPossessionPosition, out var pair))
      {
        return null;
      }

      ip[i] = (at.Row, at.Column, RoleName(slot.InPossessionRole, InPossessionRoles));
      // Both position and role are read from the paired slot, so the defensive half of panel i
      // always describes the same source slot.
      oop[i] = (pair.Row, pair.Column, RoleName(pairGet.OutOfPossessionRole, OutOfPossessionRoles));
    }

    // Each phase is laid out independently, since a player's row and column can differ between the
    // two.
    var ipPlaces = Places(ip);
    var oopPlaces = Places(oop);
    // Panels follow the sorted slot order, and the label always reflects the in-possession
    // position.
    return Enumerable.Range(0, 11)
      .Select(i => new SquadTacticPanel(
        Label(ip[i].Row, ip[i].Column),
        Phase(ip[i], ipPlaces[i], InPossession),
        Phase(oop[i], oopPlaces[i], OutOfPossession)))
      .ToList();
  }

  /// <summary>
  /// The lookup needs an exact match on the masked value, so flags that still hold two role bits
  /// after the duty bits are cleared also produce the unknown-role text.
  /// </summary>
  private static string RoleName(long flags, Dictionary<ulong, string> table) =>
    table.GetValueOrDefault((ulong)flags & DutyMask, "an unknown role");

  /// <summary>One phase of one panel, with its role mapped onto the app's vocabulary.</summary>
  private static SquadTacticPhase Phase((Row Row, int Column, string Role) at, (double X, double Y) place,
    ScoringPhase phase)
  {
    var type = PositionTypeName(at.Row, at.Column);
    var rawRole = at.Role;
    // Only the four listed names are renamed; every other name passes through unchanged.
    var roleId = AppRoleNames.GetValueOrDefault(rawRole, rawRole);
    // The role is shown as drawn only if the resolved position type offers a role with exactly
    // this id in this phase.
    var drawn = SquadPositions.RolesFor(SquadPositions.Resolve(type), phase)
      .Any(role => string.Equals(role.RoleId, roleId, StringComparison.Ordinal));
    // The raw name is always kept, so a role the app cannot draw still carries its name while
    // RoleId is null.
    return new SquadTacticPhase(type, drawn ? roleId : null, rawRole, place.X, place.Y);
  }

  /// <summary>Where each of the eleven drawn positions sits across the pitch and depthwise.</summary>
  private static (double X, double Y)[] Places((Row Row, int Column, string Role)[] players)
  {
    // A four-lane spread, used to pin a lone flank player to an outer lane when their line is
    // short.
    var tops = SquadFormations.LaneTops(4);
    var places = new (double X, double Y)[players.Length];
    // Places are written back by each player's original index, so the result lines up with the
    // input array.
    foreach (var line in Enumerable.Range(0, players.Length).GroupBy(k => players[k].Row))
    {
      var ordered = line.OrderBy(k => players[k].Column).ToList();
      // Players in a line share out as many lanes as there are players, taken in order of column
      // from left to right.
      var sideTops = SquadFormations.LaneTops(ordered.Count);
      for (var at = 0; at < ordered.Count; at++)
      {
        var column = players[ordered[at]].Column;
        // In a line of three or fewer, a flank column takes the outermost lane of the four-lane
        // spread. For example, a back three in columns 0, 2 and 4 puts column 0 on tops[0], column
        // 4 on tops[^1], and column 2 on sideTops[1]. The value 50 is used if LaneTops returns
        // fewer lanes than players.
        var top = ordered.Count <= 3 && IsFlank(column)
          ? column == 0 ? tops[0] : tops[^1]
          : sideTops.Count > at ? sideTops[at] : 50;
        // X carries the row's depth and Y the lateral lane.
        places[ordered[at]] = (Depth(line.Key), top);
      }
    }

    return places;
  }

  /// <summary>
  /// Depth rises from the keeper up to the forwards, and any row not listed, which is only Forward,
  /// gets 85.
  /// </summary>
  private static double Depth(Row row) => row switch
  {
    Row.Keeper => 15,
    Row.Defence => 38,
    Row.Holding => 50,
    Row.Midfield => 61,
    Row.Attacking => 73,
    _ => 85,
  };

  /// <summary>
  /// Columns run from 0 to 4, and only the two outer ones count as wide.
  /// </summary>
  private static bool IsFlank(int column) => column is 0 or 4;

  /// <summary>
  /// A flank column picks the wide type in each outfield row except the forward row. Flanks in both
  /// the midfield and attacking rows map to Winger, and every forward column maps to Striker.
  /// </summary>
  private static string PositionTypeName(Row row, int column) => row switch
  {
    Row.Keeper => "Goalkeeper",
    Row.Defence => IsFlank(column) ? "FullBack" : "CentralDefender",
    Row.Holding => IsFlank(column) ? "WingBack" : "DefensiveMidfielder",
    Row.Midfield => IsFlank(column) ? "Winger" : "CentralMidfielder",
    Row.Attacking => IsFlank(column) ? "Winger" : "AttackingMidfielder",
    _ => "Striker",
  };

  /// <summary>The app's abbreviation for where a slot stands.</summary>
  private static string Label(Row row, int column)
  {
    // Columns 0 and 1 are left, 3 and 4 are right, and the middle column 2 has no side letter.
    var side = column switch
    {
      0 or 1 => "L",
      3 or 4 => "R",
      _ => string.Empty,
    };
    // For example, defence column 1 gives LCB, defence column 4 gives RB, holding column 0 gives
    // LWB and attacking column 2 gives AM. Keeper and forward ignore the side, so every forward is
    // ST.
    return row switch
    {
      Row.Keeper => "GK",
      Row.Defence => IsFlank(column) ? $"{side}B" : $"{side}CB",
      Row.Holding => IsFlank(column) ? $"{side}WB" : $"{side}DM",
      Row.Midfield => IsFlank(column) ? $"{side}M" : $"{side}CM",
      Row.Attacking => IsFlank(column) ? $"{side}W" : $"{side}AM",
      _ => "ST",
    };
  }
}
