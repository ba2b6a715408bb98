/*
 * Writes a player swap into a new save. Write extracts game_db.dat to a work folder, reads the
 * tactics sections into memory, builds the plan from them, then rewrites the container into a
 * partial file beside the destination, patching the plain bytes of each planned section. The
 * partial file must pass the container check and then Check's read-back before it is moved onto
 * the output path. Check extracts game_db.dat again, compares each edit's bytes, and finds the
 * team records anew to confirm every mover's new key, registration and list membership.
 */
using IxreVia.Contracts.Import;
using FMPlugin.Contracts;
using System.Buffers.Binary;
using System.IO;

namespace FMDatabase.Save;

/// <summary>Applies a swap plan to a save: extract game_db.dat, apply the edits to its container,
/// write a copy, and check what the write claims.</summary>
public static partial class SavePlayerSwap
{
    /// <summary>Writes the swapped save to <paramref name="outputPath"/>, and returns it with the plan and what was checked.</summary>
    public static PlayerSwapWritten Write(string savePath, IReadOnlyList<PlayerSwapPair> pairs, string workFolder, string outputPath)
    {
        SaveWriteGuard.EnsureWritable(savePath, SaveWrite.PlayerSwap);
        // An existing output is refused rather than replaced.
        if (File.Exists(outputPath)) throw new InvalidOperationException(Path.GetFileName(outputPath) + " already exists.");

        var header = SaveHeaderReader.Read(savePath);
        // The layout follows the save's build and is used both for planning and for the read-back.
        var layout = PersonRecordLayout.ForSave(header.Build);

        Directory.CreateDirectory(workFolder);
        var extracted = Path.Combine(workFolder, $"swap-{Guid.NewGuid():N}.bin");
        // Written beside the destination, and moved onto it only once checked.
        var partial = outputPath + ".swap-partial";
        try
        {
            SaveSectionWriter.ExtractSection(savePath, "game_db.dat", extracted);
            // Sections absent from the save are simply missing from this dictionary, so Plan makes
            // no edits for them.
            var otherSections = ReadSections(savePath, workFolder, TacticSections);
            PlayerSwapPlan plan;
            // The mapping is closed once the plan exists; the plan keeps only offsets and bytes.
            using (var game = new MappedFile(extracted))
                plan = Plan(game, pairs, layout, header.GameDate, otherSections);

            // The final argument names only the sections that carry edits.
            SaveSectionWriter.Rewrite(savePath, partial, SaveWrite.PlayerSwap,
                (section, plain, within) =>
                {
                    if (!plan.Edits.TryGetValue(section, out var edits)) return false;
                    var applied = false;
                    foreach (var e in edits)
                    {
                        // Edit offsets count from the start of the whole section, while within is
                        // where this plain chunk begins: an edit at 5000 in a chunk starting at
                        // 4096 is written at 904. An edit that is not wholly inside the chunk is
                        // skipped for this chunk.
                        var at = e.Offset - within;
                        if (at < 0 || at + e.Bytes.Length > plain.Length) continue;
                        e.Bytes.CopyTo(plain.AsSpan((int)at));
                        applied = true;
                    }

                    // False when nothing in this chunk changed.
                    return applied;
                },
                plan.Edits.Keys.ToHashSet());

            var container = SaveSectionWriter.VerifyContainer(partial);
            if (!container.Sound) throw new InvalidOperationException("The written save failed its checks: " + string.Join("; ", container.Problems));
            var proof = Check(partial, workFolder, plan, layout);
            // Reached only after both the container check and the read-back have passed.
            File.Move(partial, outputPath);
            return new(outputPath, plan, proof);
        }
        finally
        {
            File.Delete(extracted);
            // After a successful move the partial file no longer exists, so this deletes it only
            // when a step failed.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>Reads the written container back and verifies each edit has landed; returns what was checked.</summary>
    static List<string> Check(string written, string workFolder, PlayerSwapPlan plan, PersonRecordLayout layout)
    {
        var work = Path.Combine(workFolder, $"swap-check-{Guid.NewGuid():N}.bin");
        try
        {
            SaveSectionWriter.ExtractSection(written, "game_db.dat", work);
            using var f = new MappedFile(work);
            // Every game_db.dat edit must read back byte for byte.
            foreach (var e in plan.Edits["game_db.dat"])
                if (!f.Slice(e.Offset, e.Bytes.Length).SequenceEqual(e.Bytes))
                    throw new InvalidOperationException($"An edit did not land: {e.What} at {e.Offset}.");

            // Read back through the same team-record reader: each mover now carries his
            // new team key and registration, sits in his new team's list once and in
            // his old team's list not at all.
            var teams = FindTeamRecords(f).ToDictionary(t => t.IdentityAt);
            var proof = new List<string>();
            foreach (var (a, b) in plan.Pairs)
                foreach (var (mover, to, from) in new[] { (a, b, a), (b, a, b) })
                {
                    // 20 is TeamKeyOffset, the live record's team key.
                    var key = f.U32(mover.LiveOffset + 20);
                    // -1 means no team record was found at that identity offset any more, which
                    // fails the check just as a wrong count does.
                    var list = teams.GetValueOrDefault(to.Team.IdentityAt)?.Rows.Count(r => r == mover.RowIndex) ?? -1;
                    var elsewhere = teams.GetValueOrDefault(from.Team.IdentityAt)?.Rows.Count(r => r == mover.RowIndex) ?? -1;
                    var registered = mover.Registrations.Select(r => f.U32(r)).Distinct().ToList();
                    // The registration entries must all name one team, and that team must be the
                    // partner's registered team.
                    if (key != to.TeamKey || registered is not [var reg] || reg != to.RegisteredTeam ||
                        list != 1 || elsewhere != 0)
                    {
                        throw new InvalidOperationException(
                            $"{mover.Uid} did not read back at team {to.TeamKey}: key {key}, registration {string.Join(",", registered)}, " +
                            $"in the new list {list}, in the old {elsewhere}.");
                    }

                    proof.Add($"{mover.Uid} reads back at team {to.TeamKey} (club {to.Club}), in its squad list once, out of team {from.TeamKey}'s");
                }

            return proof;
        }
        finally
        {
            File.Delete(work);
        }
    }

    static Dictionary<string, byte[]> ReadSections(string savePath, string workFolder, IEnumerable<string> names)
    {
        var directory = SaveSectionWriter.ParseDirectory(SaveSectionWriter.ReadDirectoryBlob(savePath));
        var sections = new Dictionary<string, byte[]>();
        foreach (var name in names)
        {
            // A name that is not in the directory is skipped, not treated as an error.
            if (!directory.Entries.Any(e => e.Name == name)) continue;
            var work = Path.Combine(workFolder, $"swap-{Guid.NewGuid():N}.section");
            try
            {
                SaveSectionWriter.ExtractSection(savePath, name, work);
                sections[name] = File.ReadAllBytes(work);
            }
            finally
            {
                File.Delete(work);
            }
        }

        return sections;
    }
}
