using System.Numerics;
namespace FMDatabase.Save;
/// <summary>One person and a language the person knows</summary>
public readonly record struct PersonLanguageRow(uint UniqueId, int LanguageId);
/// <summary>One person, a language the person knows and the level of it</summary>
public readonly record struct PersonLanguageLevelRow(uint UniqueId, int LanguageId, int Level);
/// <summary>One nation a person is familiar with</summary>
public readonly record struct NationFamiliarityRow(uint UniqueId, int Position, int NationId, int Level, int Flag);
/// <summary>Reads persons' languages, language levels and nation familiarity from a save</summary>
public static class SavePersonLanguageReader
{
  /// <summary>The offset into the bio where the first language follows</summary>
  public const int FirstLanguageOffset = 4;
  /// <summary>What a language byte is when the person knows none</summary>
  public const byte NoLanguage = 255;
  private const int RelationshipStride = 16;
  // A familiarity entry: a 4-byte nation reference, then kind, level and flag bytes
  private const int FamiliarityStride = 7;
  private const byte ClubKind = 1;
  private const byte NationKind = 2;
  private const int MaximumFamiliarity = 64;
  private const int LevelEntryStride = 9;
  private const int MaximumLevelEntries = 20;
  private const int MaximumLevel = 10;
  private const int LevelListBioMargin = 16;
  private static ReadOnlySpan<byte> LevelListMarker => [1, 11, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0];
  /// <summary>Enumerates one row for the first language the bio of each kept person of <paramref name="records"/> names</summary>
  /// <param name="records">Persons, in file order as parsed, to read a uid from</param>
  /// <param name="bios">Their bios, carved parallel to <paramref name="records"/></param>
  /// <param name="keep">Whether to keep a person's uid</param>
  public static IEnumerable<PersonLanguageRow> Languages(MappedFile save, IReadOnlyList<LiveRecord> records, IReadOnlyList<LiveBio?> bios, Func<uint, bool> keep)
  {
    ArgumentNullException.ThrowIfNull(save);
    ArgumentNullException.ThrowIfNull(records);
    ArgumentNullException.ThrowIfNull(bios);
    ArgumentNullException.ThrowIfNull(keep);
    // A uid that repeats in records gives rows only for its first occurrence in file order.
    var seen = new HashSet<uint>();
    for(int i = 0; i < records.Count; i++)
      if(records[i].Uid is { } uid
      && bios[i] is { } live
      && keep(uid) && seen.Add(uid))
      {
        long at = live.BioStart + FirstLanguageOffset;
        if(at >= save.Length)
          continue;
        byte code = save[at];
        // The byte itself is the language id.
        if(code != NoLanguage)
          yield return new PersonLanguageRow(uid, code);
      }
  }
  /// <summary>The nations every kept person with a bio is familiar with, read from the list that follows the person's relationships</summary>
  public static IEnumerable<NationFamiliarityRow> NationFamiliarity(MappedFile save, IReadOnlyList<LiveRecord> records, IReadOnlyList<LiveBio?> bios, NationIndex nations, PersonRecordLayout layout, Func<uint, bool> keep)
  {
    ArgumentNullException.ThrowIfNull(save);
    ArgumentNullException.ThrowIfNull(records);
    ArgumentNullException.ThrowIfNull(bios);
    ArgumentNullException.ThrowIfNull(nations);
    ArgumentNullException.ThrowIfNull(layout);
    ArgumentNullException.ThrowIfNull(keep);
    var seen = new HashSet<uint>();
    for(int i = 0; i < records.Count; i++)
      if(records[i].Uid is { } uid
      && bios[i] is { } live
      && keep(uid) && seen.Add(uid)
      && FamiliarityStart(save, live.BioStart, layout) is { } start)
      {
        uint count = save.U32(start);
        // The count must be from 1 to 64, and every 7-byte entry must fit in the file. For
        // example, 3 entries span 4 + 21 = 25 bytes.
        if(count == 0 || count > MaximumFamiliarity || start+4+FamiliarityStride*count > save.Length)
          continue;
        long entries = start+4;
        bool aligned = true;
        // If any kind byte is neither club nor nation, the list is taken as misread and the person
        // gives no rows at all.
        for(int position = 0; position < count && aligned; position++)
        {
          byte kind = save[entries+FamiliarityStride*position+4];
          aligned = kind is ClubKind or NationKind;
        }
        if(!aligned)
          continue;
        for(int position = 0; position < count; position++)
        {
          long entry = entries+FamiliarityStride*position;
          if(save[entry+4] != NationKind)
            continue; // a club
          // Position still counts club entries, so it indexes the full list. Only references that
          // NationId maps above zero give rows.
          int nation = nations.NationId(save.U32(entry));
          if(nation > 0)
            yield return new NationFamiliarityRow(uid, position, nation, save[entry+5], save[entry+6]);
        }
      }
  }
  /// <summary>The levels of every language the bio of each kept person knows</summary>
  public static IEnumerable<PersonLanguageLevelRow> LanguageLevels(MappedFile save, IReadOnlyList<LiveRecord> records, IReadOnlyList<LiveBio?> bios, Func<uint, bool> keep)
  {
    ArgumentNullException.ThrowIfNull(save);
    ArgumentNullException.ThrowIfNull(records);
    ArgumentNullException.ThrowIfNull(bios);
    ArgumentNullException.ThrowIfNull(keep);
    var seen = new HashSet<uint>();
    for(int i = 0; i < records.Count; i++)
      if(records[i].Uid is { } uid
      && bios[i] is { } live
      && keep(uid) && seen.Add(uid)
      && LevelListStart(save, records[i].Offset, live.BioStart) is { } count)
      {
        var spoken = new HashSet<byte>();
        // count holds the offset of the entry-count byte, not a count. The entries start one byte
        // after it.
        for(int position = 0; position < save[count]; position++)
        {
          long entry = count+1+LevelEntryStride*position;
          // A repeated language keeps only its first level.
          if(spoken.Add(save[entry]))
            yield return new PersonLanguageLevelRow(uid, save[entry], save[entry+LevelEntryStride-1]);
        }
      }
  }
  // The first marker between the record and the bio that is followed by a valid level list
  private static long? LevelListStart(MappedFile save, long recordStart, long bioStart)
  {
    var marker = LevelListMarker;
    // The whole list must end at least 16 bytes before the bio start or the file end.
    long bioEnd = Math.Min(bioStart, save.Length) - LevelListBioMargin;
    for(long at = recordStart; at+marker.Length < bioEnd; at++)
    {
      // The second marker byte may be 11 or 0, and all other bytes must match exactly.
      if(save[at] != marker[0] || (save[at+1] != marker[1] && save[at+1] != 0))
        continue;
      bool matches = true;
      for(int i = 2; i < marker.Length && matches; i++)
        matches = save[at+i] == marker[i];
      if(!matches)
        continue;
      long head = at+marker.Length;
      int count = save[head];
      // A count of 0 is accepted and leads to no rows.
      if(count <= MaximumLevelEntries
      && head+1+LevelEntryStride*count <= bioEnd && ValidLevelList(save, head, count))
        return head;
    }
    return null;
  }
  private static bool ValidLevelList(MappedFile save, long count, int n)
  {
    for(int position = 0; position < n; position++)
    {
      long entry = count+1+LevelEntryStride*position;
      // Each 9-byte entry is a nonzero language byte, then seven zero bytes, then a level from 0
      // to 10.
      if(save[entry]==0 || save[entry+LevelEntryStride-1]>MaximumLevel)
        return false;
      for(int rest = 1; rest < 8; rest++)
        if(save[entry+rest]!=0)
          return false;
    }
    return true;
  }
  private static long? FamiliarityStart(MappedFile save, long bioStart, PersonRecordLayout layout)
  {
    long at = bioStart + layout.BioRelationshipCount;
    if(at >= save.Length)
      return null;
    int relationships = save[at];
    // A nonzero count byte must match what PersonRelationships.Read finds, or no familiarity is
    // read.
    if(relationships != 0 && PersonRelationships.Read(save, bioStart, layout).Count != relationships)
      return null;
    // The familiarity list follows 16-byte relationship entries, so 2 relationships push it 32
    // bytes on.
    long familiarityAt = bioStart+layout.BioRelationshipList+RelationshipStride*relationships;
    // Only the 4-byte count is checked here. The caller checks that the entries fit.
    if(familiarityAt+4 > save.Length)
      return null;
    return familiarityAt;
  }
}
