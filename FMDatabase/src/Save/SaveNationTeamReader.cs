/*
 * Scans a mapped save byte by byte for short count-prefixed lists of 32-bit codes that pass shape
 * checks. A list is kept only if a repeated known nation id follows it within a bounded window and
 * that nation sorts between the ids of the neighbouring domestic clubs. Kept lists are then folded
 * into one code-to-nation map, with each list's first code recorded as a senior code.
 */
namespace FMDatabase.Save;
/// <summary>Recovers national team squad lists from a save</summary>
public static class SaveNationTeamReader
{
  public const int MaxIdentityDistance = 1600;
  private const uint SecondTableStart = 65536u;
  private const uint KeyCeiling = 1048576u;
  /// <summary>Scans the save for squad lists followed by a nation identity, and drops every person claimed by two different nations</summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
  public static SaveNationTeams Read(MappedFile save, IReadOnlyDictionary<uint, uint> clubByCode, IReadOnlySet<int> knownNations, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(save);
    ArgumentNullException.ThrowIfNull(clubByCode);
    ArgumentNullException.ThrowIfNull(knownNations);
    // Only codes below SecondTableStart are kept, sorted by key, so BetweenNeighbours can binary
    // search the keys and read the matching id at the same index.
    var domestic = clubByCode.Where(e=>e.Key < SecondTableStart).OrderBy(e=>e.Key).ToArray();
    var clubKeys = domestic.Select(e=>e.Key).ToArray();
    var clubIds = domestic.Select(e=>e.Value).ToArray();
    var recovered = new List<(int Nation, uint[] Members)>();
    // Stops 80 bytes short of the end so the fixed-offset reads below stay inside the file.
    long limit = save.Length - 64 - 16;
    for(long at = 0; at < limit; at++)
    {
      // Polls for cancellation once every 16,777,216 offsets.
      if((at & 0xFFFFFFL) == 0)
        cancellationToken.ThrowIfCancellationRequested();
      byte count = save[at];
      if(count is < 3 or > 16)
        continue;
      uint senior = save.U32(at + 1);
      if(senior == 0 || senior >= SecondTableStart)
        continue;
      uint id = save.U32(at + 5);
      if(id < SecondTableStart || id >= KeyCeiling)
        continue;
      if(save.U32(at + 9) != id + 1 || clubByCode.ContainsKey(senior))
        continue;
      // The offset just past the count byte and its codes: count 5 at offset 100 gives 121.
      long next = at + 1 + 4 * count;
      if(Identity(save, next, Math.Min(limit, next + MaxIdentityDistance), knownNations) is not int nation)
        continue;
      if(!BetweenNeighbours(clubKeys, clubIds, senior, nation))
        continue;
      var members = new uint[count];
      for(int i = 0; i < count; i++)
        members[i] = save.U32(at + 1 + 4 * i);
      recovered.Add((nation, members));
      // Resumes at next, so the scan skips the accepted list's codes but still sees the bytes
      // after it.
      at = next - 1;
    }
    var nationByModern = new Dictionary<uint, int>();
    var mirrored = new HashSet<uint>();
    var disputed = new HashSet<uint>();
    foreach(var (nation, members) in recovered)
    {
      if(nationByModern.TryGetValue(members[0], out var existing) && existing != nation)
        disputed.Add(members[0]);
      nationByModern[members[0]] = nation;
      mirrored.Add(members[0]);
    }
    foreach(var (nation, members) in recovered)
      foreach(uint player in members.Skip(1))
      {
        // Senior codes keep the nation from their own list, so their sightings as ordinary members
        // are ignored.
        if(mirrored.Contains(player))
          continue;
        if(nationByModern.TryGetValue(player, out var seen) && seen != nation)
          disputed.Add(player);
        else
          nationByModern[player] = nation;
      }
    foreach(uint club in disputed)
    {
      nationByModern.Remove(club);
      mirrored.Remove(club);
    }
    // The count includes lists whose codes were later dropped as disputed.
    return new SaveNationTeams(nationByModern, mirrored, recovered.Count);
  }
  private static int? Identity(MappedFile save, long from, long to, IReadOnlySet<int> knownNations)
  {
    for(long at = from; at + 8 <= to; at++)
    {
      uint first = save.U32(at);
      if(first > int.MaxValue || first == 0)
        continue;
      // An identity is a nonzero value stored twice in a row.
      if(save.U32(at + 4) != first)
        continue;
      if(knownNations.Contains((int)first))
        return (int)first;
    }
    return null;
  }
  /// <summary>Whether the nation sorts between the ids of the clubs whose codes sit either side of the senior code</summary>
  private static bool BetweenNeighbours(uint[] keys, uint[] ids, uint senior, int nation)
  {
    int at = Array.BinarySearch(keys, senior);
    if(at >= 0)
      return false;
    at = ~at;
    // With keys [10, 30] and ids [5, 9], senior 20 inserts at index 1, so the nation must be 6
    // through 8.
    long previous = at > 0 ? ids[at-1] : -1L;
    long next = at < ids.Length ? ids[at] : long.MaxValue;
    return previous < nation && nation < next;
  }
}
