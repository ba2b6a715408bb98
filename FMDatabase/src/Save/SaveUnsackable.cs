using System.Buffers.Binary;
using IxreVia.Contracts.Import;
using FMPlugin.Contracts;

namespace FMDatabase.Save;

/// <summary>
/// Reads and sets the human manager's unsackable flag in a save's game_db.
/// </summary>
public static class SaveUnsackable
{
    /// <summary>The save section that names the human manager.</summary>
    public const string Humans = "humans.dat";

    /// <summary>The offset, within the manager's 20-byte row, of the byte that holds the flag.</summary>
    public const int FlagAt = 19;

    /// <summary>The bit in byte <see cref="FlagAt"/> that makes the manager unsackable.</summary>
    public const byte FlagBit = 2;

    /// <summary>Where <c>humans.dat</c> stores the manager's row index plus one.</summary>
    public const int HumansRowAt = 10;

    /// <summary>
    /// The three bytes every manager row carries at offset 12. A match on the row index alone is
    /// not enough to accept a row.
    /// </summary>
    private static ReadOnlySpan<byte> RowTag => [0x09, 0x01, 0x00];
    private static ReadOnlySpan<byte> HumansMagic => "tad."u8;

    /// <summary>True when a write to <paramref name="savePath"/> has been checked against the game the save was made by.</summary>
    public static bool CanWrite(string savePath) => SaveWriteGuard.CanWrite(savePath, SaveWrite.SetUnsackable);

    /// <summary>
    /// The manager's row index, from <c>humans.dat</c>.
    /// </summary>
    public static uint RowIndexFromHumans(ReadOnlySpan<byte> humans)
    {
        // At least 14 bytes are needed so the four-byte read at HumansRowAt fits, and bytes 2 to 5
        // must be the section's marker.
        if (humans.Length < HumansRowAt + 4 || !humans[2..6].SequenceEqual(HumansMagic))
            throw new InvalidDataException("The save's humans section is not in a shape this tool knows.");

        var manager = BinaryPrimitives.ReadUInt32LittleEndian(humans[HumansRowAt..]);
        // The section stores the index plus one, so zero means no manager, and subtracting from it
        // would wrap to uint.MaxValue. A stored 5 gives row 4.
        if (manager == 0) throw new InvalidDataException("The save's humans section names no manager.");
        return manager - 1;
    }

    /// <summary>
    /// Finds the row of a manager by his row index, exactly once or not at all.
    /// </summary>
    /// <remarks>
    /// Zero candidates and two or more candidates both come back as <c>null</c>, which means write nothing.
    /// </remarks>
    public static UnsackableState? Locate(MappedFile gameDb, uint rowIndex)
    {
        ArgumentNullException.ThrowIfNull(gameDb);

        var needle = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(needle, rowIndex);

        // Scanning goes on after the first hit so that a second match is seen and the result
        // refused.
        var hits = new List<long>(1);
        foreach (var window in gameDb.Windows(20))
        {
            var span = window.Bytes.Span;
            for (var at = 0; at < window.ScanLength;)
            {
                // The row index is the row's first four bytes, so a hit marks where a candidate
                // row starts.
                var hit = span[at..].IndexOf(needle);
                // A hit at or past ScanLength is not counted in this window.
                if (hit < 0 || at + hit >= window.ScanLength) break;

                var inFile = at + hit;
                // The whole 20-byte row must lie inside the window before its fields are checked.
                if (inFile + 20 <= span.Length
                    && IsHumanRow(span.Slice(inFile, 20)))
                {
                    hits.Add(window.Start + inFile);
                }
                // This advances by one byte, not four, so matches that overlap are not skipped.
                at = inFile + 1;
            }
        }

        // Zero or several matches give null, so the caller never guesses which row to write.
        if (hits.Count != 1) return null;

        var row = hits[0];
        return new UnsackableState(
            FlagOffset: row + FlagAt,
            RowIndex: rowIndex,
            ManagerUid: gameDb.U32(row + 4),
            FlagByte: gameDb[row + FlagAt]);
    }

    private static bool IsHumanRow(ReadOnlySpan<byte> row)
    {
        // A row qualifies only when offsets 4 and 8 hold the same value, that value is neither 0
        // nor all ones, and the tag sits at offset 12.
        var a = BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);
        return a != 0 && a != uint.MaxValue && a == BinaryPrimitives.ReadUInt32LittleEndian(row[8..]) &&
               row[12..15].SequenceEqual(RowTag[..3]);
    }

    /// <summary>
    /// The state of the save's own manager's contract, read from the save's game_db.
    /// </summary>
    public static UnsackableState Read(string savePath, string workFolder) =>
        WithSections(savePath, workFolder, (gameDb, humans) =>
        {
            var rowIndex = RowIndexFromHumans(humans);
            // The using ends inside this lambda, so the map is closed before WithSections deletes
            // the file.
            using var map = new MappedFile(gameDb);
            return Locate(map, rowIndex) ?? throw new InvalidDataException(
                $"The human manager's row (0x{rowIndex:x}) could not be found exactly once in game_db.");
        });

    /// <summary>
    /// Sets the manager's contract to what <paramref name="unsackable"/> asks, in place when no output is given.
    /// </summary>
    /// <remarks>
    /// Only the flag byte changes. The written save is checked and read back before it is kept. When the save already says what was asked, nothing is edited: the save is copied to <paramref name="outputPath"/> if one is given, and no backup is made.
    /// </remarks>
    public static UnsackableWritten Write(string savePath, bool unsackable, string workFolder,
        string? outputPath = null, string? backupFolder = null)
    {
        SaveWriteGuard.EnsureWritable(savePath, SaveWrite.SetUnsackable);
        // An existing output is refused so the later Copy and Move never overwrite anything.
        if (outputPath != null && File.Exists(outputPath))
            throw new InvalidOperationException($"{Path.GetFileName(outputPath)} already exists.");

        var before = Read(savePath, workFolder);
        if (before.IsUnsackable == unsackable)
        {
            if (outputPath != null) File.Copy(savePath, outputPath);
            return new UnsackableWritten(outputPath ?? savePath, before.IsUnsackable, unsackable);
        }

        // Only FlagBit changes and every other bit is kept. 0x05 becomes 0x07 when set, and 0x07
        // becomes 0x05 when cleared.
        var after = (byte)(before.FlagByte | FlagBit);
        if (!unsackable) after = (byte)(before.FlagByte & ~FlagBit);

        var edit = new SaveByteEdit(before.FlagOffset, [after], unsackable ? "become unsackable" : "become sackable");
        // The candidate sits next to its target, so the final Move stays within the target's
        // folder.
        var candidate = (outputPath ?? savePath) + ".unsackable-partial";
        try
        {
            SaveSectionWriter.ApplyEdits(savePath, candidate, "game_db.dat", [edit], SaveWrite.SetUnsackable);
            var check = SaveSectionWriter.VerifyContainer(candidate);
            if (!check.Sound) throw new InvalidOperationException(
                "The written save failed its checks: " + string.Join("; ", check.Problems));

            // The flag is read back from the written file at the same offset, which confirms the
            // edit landed where it was read.
            var now = Read(candidate, workFolder);
            if (now.FlagOffset != before.FlagOffset || now.FlagByte != after)
                throw new InvalidOperationException("The flag did not land.");

            if (outputPath != null)
            {
                File.Move(candidate, outputPath);
                return new UnsackableWritten(outputPath, before.IsUnsackable, unsackable);
            }
            var backup = IxreVia.Contracts.Import.SaveBackup.ReplaceKeepingFmVersion(savePath, candidate, backupFolder);
            return new UnsackableWritten(savePath, before.IsUnsackable, unsackable, backup);
        }
        finally
        {
            // This clears the candidate after any failure. After a successful Move it is already
            // gone.
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }

    private static T WithSections<T>(string savePath, string workFolder, Func<string, byte[], T> read)
    {
        Directory.CreateDirectory(workFolder);
        // A fresh name per call keeps concurrent reads in one work folder from sharing files.
        var gameDb = Path.Combine(workFolder, $"unsackable-{Guid.NewGuid():N}.bin");
        var humans = gameDb + ".humans";
        try
        {
            SaveSectionWriter.ExtractSection(savePath, Humans, humans);
            SaveSectionWriter.ExtractSection(savePath, "game_db.dat", gameDb);
            return read(gameDb, File.ReadAllBytes(humans));
        }
        finally
        {
            // Both files are deleted even when extraction failed. File.Delete does not throw for a
            // file that is not there.
            File.Delete(gameDb); File.Delete(humans);
        }
    }
}
