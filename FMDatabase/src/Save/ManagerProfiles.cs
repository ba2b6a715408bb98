using System.Text;
using FMPlugin.Contracts;

namespace FMDatabase.Save;

/// <summary>
/// The human manager's own profile in a save: where it lies, reading it, and writing a draft of
/// it back into the save's <c>game_db.dat</c>.
/// </summary>
/// <remarks>
/// The manager's name is stored length-prefixed right before his biography, whose adaptability
/// and seven hidden personality bytes (<see cref="Traits"/>) sit at the layout's
/// <see cref="PersonRecordLayout.BioAdaptability"/>. His staff record (reputations, ability and
/// the 52-byte attribute block, as <see cref="SaveStaffReader"/> reads it) is the last staff row
/// ahead of the name.
/// </remarks>
public static class ManagerProfiles
{
    /// <summary>How far ahead of the name the manager's staff record may start.</summary>
    private const int StaffReach = 4000;

    /// <summary>The attributes the editor changes, by group, in the order shown.</summary>
    public static IReadOnlyList<ManagerAttribute> Editable { get; } =
    [
        new("Coaching", "Attacking", 11),
        new("Coaching", "Defending", 12),
        new("Coaching", "Fitness", 13),
        new("Coaching", "Goalkeeping", 4),
        new("Coaching", "Mental", 14),
        new("Coaching", "Tactical", 16),
        new("Coaching", "Technical", 15),
        new("Coaching", "Set Pieces", 28),
        new("Coaching", "Working with Youngsters", -11),
        new("Mental", "Determination", -10),
        new("Mental", "Level of Discipline", -19),
        new("Mental", "Man Management", 7),
        new("Mental", "Motivating", 8),
        new("Knowledge", "Tactical Knowledge", 10),
        new("Knowledge", "Judging Player Ability", 5),
        new("Knowledge", "Judging Player Potential", 6),
        new("Knowledge", "Judging Player Data", 21),
        new("Knowledge", "Judging Staff Ability", 27),
        new("Knowledge", "Negotiating", 26),
        new("Medical", "Physiotherapy", 9),
        new("Medical", "Sports Science", 24),
    ];

    /// <summary>The personality bytes, in stored order: adaptability, then the hidden attributes.</summary>
    public static IReadOnlyList<string> Traits { get; } = ["Adaptability", .. PersonRecord.HiddenAttributes];

    /// <summary>True when a manager-profile write to this save has been checked against its game.</summary>
    public static bool CanWrite(string savePath) => SaveWriteGuard.CanWrite(savePath, SaveWrite.ManagerProfile);

    /// <summary>
    /// The manager's staff record and his personality bytes, as offsets into <paramref name="save"/>;
    /// null when his name is not found before a plausible biography with a staff row ahead of it.
    /// </summary>
    public static (long StaffBlock, long Personality)? Locate(MappedFile save, string manager, PersonRecordLayout layout)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentException.ThrowIfNullOrEmpty(manager);
        ArgumentNullException.ThrowIfNull(layout);

        var nameLength = 4 + Encoding.UTF8.GetByteCount(manager);
        List<(long Anchor, long Record, uint Code, uint Stamp)>? rows = null;
        foreach (var bioStart in AfterName(save, manager))
        {
            var nameAt = bioStart - nameLength;
            var personality = bioStart + layout.BioAdaptability;
            if (personality + Traits.Count > save.Length
                || FmDate.Decode(save.U32(bioStart), 1900, 2100) is null
                || !IsPersonality(save.Slice(personality, Traits.Count)))
                continue;

            rows ??= SaveStaffReader.Scan(save, CancellationToken.None);
            var staff = rows.LastOrDefault(r => r.Record < nameAt && nameAt - r.Record <= StaffReach);
            if (staff.Record > 0) return (staff.Record, personality);
        }

        return null;
    }

    /// <summary>
    /// Where each copy of <paramref name="manager"/>'s name, length-prefixed, ends in <paramref name="save"/>, in file order.
    /// </summary>
    public static IEnumerable<long> AfterName(MappedFile save, string manager)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentException.ThrowIfNullOrEmpty(manager);

        var name = Encoding.UTF8.GetBytes(manager);
        var needle = new byte[4 + name.Length];
        BitConverter.TryWriteBytes(needle.AsSpan(0, 4), name.Length);
        name.CopyTo(needle, 4);
        foreach (var window in save.Windows(needle.Length))
            foreach (var at in Hits(window, needle))
                yield return window.Start + at + needle.Length;
    }

    /// <summary>The needle's offsets that start within the window's own bytes.</summary>
    private static List<int> Hits(MappedFile.FileWindow window, byte[] needle)
    {
        var hits = new List<int>();
        var span = window.Bytes.Span;
        for (var at = 0; at < window.ScanLength;)
        {
            var hit = span[at..].IndexOf(needle);
            if (hit < 0 || at + hit >= window.ScanLength) break;
            hits.Add(at + hit);
            at += hit + 1;
        }
        return hits;
    }

    /// <summary>
    /// Reads the manager's profile out of <paramref name="image"/>, the decompressed save of
    /// <paramref name="savePath"/>. Its offsets count from the start of <c>game_db.dat</c>, where
    /// <see cref="WriteOver"/> writes them.
    /// </summary>
    /// <exception cref="InvalidDataException">The header names no single manager, or his profile is not found.</exception>
    public static SaveManagerProfile OpenFromImage(string savePath, string image)
    {
        var header = SaveHeaderReader.Read(savePath);
        var human = header.Humans.Count == 1 ? header.Humans[0]
            : header.Humans.Count == 0 && !string.IsNullOrEmpty(header.Manager)
                ? new IxreVia.Contracts.Import.SaveHumanManager(header.Manager, header.Club, header.ClubId)
                : throw new InvalidDataException($"The save names {header.Humans.Count} human managers, not one.");
        var layout = PersonRecordLayout.ForSave(header.Build);
        var (gameDbStart, gameDbLength) = SaveSectionWriter.ImageRange(
            SaveSectionWriter.ParseDirectory(SaveSectionWriter.ReadDirectoryBlob(savePath)), SaveSectionWriter.GameDb);

        using var save = new MappedFile(image);
        if (Locate(save, human.Manager, layout) is not var (staff, personality)
            || staff < gameDbStart || personality + Traits.Count > gameDbStart + gameDbLength)
            throw new InvalidDataException($"{human.Manager}'s profile was not found in the save's game_db.");

        var source = new FileInfo(savePath);
        return new SaveManagerProfile(
            savePath, source.LastWriteTimeUtc, source.Length,
            human.Manager, human.Club, header.GameDate,
            staff - gameDbStart, personality - gameDbStart,
            save.U16(staff), save.U16(staff + 2), save.U16(staff + 4),
            save.U16(staff + 6),
            save.Slice(staff + 20, SaveStaffReader.LastOffset - SaveStaffReader.FirstOffset + 1).ToArray(),
            save.Slice(personality, Traits.Count).ToArray());
    }

    /// <summary>
    /// Writes <paramref name="draft"/> into the save, carried onto a fresh read of the profile so
    /// a save that changed since the draft was read keeps its own values where the draft left
    /// them alone. The written save is checked and read back, then replaces the save, which is
    /// backed up first. Null when the save already holds every value.
    /// </summary>
    public static ManagerProfileWritten? WriteOver(ManagerProfileDraft draft, string savePath, string workFolder)
    {
        ArgumentNullException.ThrowIfNull(draft);
        SaveWriteGuard.EnsureWritable(savePath, SaveWrite.ManagerProfile);

        Directory.CreateDirectory(workFolder);
        var image = Path.Combine(workFolder, $"manager-{Guid.NewGuid():N}.bin");
        var candidate = savePath + ".manager-partial";
        try
        {
            ZstdContainer.Decompress(savePath, image);
            var fresh = OpenFromImage(savePath, image);
            var edits = draft.RebaseOnto(fresh).Edits();
            if (edits.Count == 0) return null;

            SaveSectionWriter.ApplyEdits(savePath, candidate, SaveSectionWriter.GameDb, edits, SaveWrite.ManagerProfile);
            var check = SaveSectionWriter.VerifyContainer(candidate);
            if (!check.Sound) throw new InvalidOperationException(
                "The written save failed its checks: " + string.Join("; ", check.Problems));

            // Every edited byte is read back from the written game_db.
            SaveSectionWriter.ExtractSection(candidate, SaveSectionWriter.GameDb, image);
            using (var written = new MappedFile(image))
                foreach (var edit in edits)
                    if (!written.Slice(edit.Offset, edit.Bytes.Length).SequenceEqual(edit.Bytes))
                        throw new InvalidOperationException($"An edit did not land: {edit.What} at {edit.Offset}.");

            var backup = IxreVia.Contracts.Import.SaveBackup.ReplaceKeepingFmVersion(savePath, candidate, null);
            return new ManagerProfileWritten(savePath, edits.Count, backup);
        }
        finally
        {
            File.Delete(image);
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }

    private static bool IsPersonality(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
            if (b is < 1 or > 20) return false;
        return true;
    }
}
