using IxreVia.Contracts;

using IxreVia.Contracts.Import;

using FMDatabase;

using FMDatabase.Save;



namespace FMPlayerDb;



/// <summary>

/// Renders a save file's intake pool for the Youth Intake page, letting the

/// operator shape the boys before FM promotes them — and applies those edits.

/// </summary>

/// <remarks>

/// <see cref="Read"/> shows the pool, the announced intake or the boys still without

/// contracts; <see cref="Capture"/> remembers the pool's boys so that <see cref="Resolve"/>

/// can find them again in a later save of the same career.

/// </remarks>

/// <param name="database">The open database the page renders against.</param>

public sealed class SaveIntakeService(YouthIntakeService database)

{

    /// <summary>
    /// A missing save, or an IO or format failure while reading the pool, comes back as a NoSaves
    /// snapshot instead of an exception. Checks run in this order: announced candidates, then boys
    /// without contracts, then promoted, then the preview.
    /// </summary>
    public SaveIntakeSnapshot Read(string? savePath, uint managedClubId, IProgress<string>? progress = null)

    {

        if (savePath is null || !File.Exists(savePath))

            return SaveIntakeSnapshot.Nothing(SaveIntakeStage.NoSaves,

                $"No saves were found in the {FmInstall.ActiveGame.ShortName} games folder. Save in Football Manager and refresh — everything on this page is read from your save file.");



        var name = Path.GetFileName(savePath);

        // This stamp travels in the snapshot and is what Apply compares against.
        var stampUtc = File.GetLastWriteTimeUtc(savePath);

        var header = SaveHeaderReader.TryRead(savePath);

        var gameDate = header?.GameDate;

        // The career id is 0 when the header cannot be read, and 0 disables the career check in
        // Resolve.
        uint careerId = header?.CareerId ?? 0;



        progress?.Report($"Reading the intake pool from {name}…");

        IReadOnlyList<YouthPoolCandidate> pool;

        try

        {

            pool = YouthIntakePool.ReadFromSave(savePath);

        }

        catch (Exception ex) when (ex is IOException or InvalidDataException)

        {

            return SaveIntakeSnapshot.Nothing(SaveIntakeStage.NoSaves,

                $"{name} could not be read: {ex.Message} If Football Manager is saving right now, wait for it to finish and refresh.",

                savePath, name, gameDate, careerId, stampUtc);

        }



        if (pool.Count == 0)

        {

            // The database is opened for an empty pool only between February and July. Outside
            // that window an empty pool goes straight to the inactive message.
            if (InIntakeSeason(gameDate))

            {

                // In intake season an empty pool may mean the boys are already in the

                // squad without contracts.

                var unsigned = UnsignedSnapshot(database.Open(savePath, progress is null ? null : new ProgressText(progress)),

                    savePath, name, careerId, stampUtc);

                if (unsigned is not null) return unsigned;

            }



            return SaveIntakeSnapshot.Nothing(SaveIntakeStage.InactiveSave,

                $"There is no intake pool in {name} ({gameDate:d MMM yyyy}). FM rolls your " +

                "sixteen on youth-intake preview day in December and keeps them in the save until the intake is done — once it is announced, save in Football Manager and refresh, and the players will appear here.",

                savePath, name, gameDate, careerId, stampUtc);

        }



        var save = database.Open(savePath, progress is null ? null : new ProgressText(progress));



        // Boys in the candidate bucket mean the intake has been announced, and this takes priority
        // over the preview of the raw pool.
        if (save.Candidates.Count > 0)

        {

            // FM has already built these — on announcement day, by rolling their hidden

            // personalities as it does — so they are fully editable: players now, not a preview.

            var players = save.Candidates

                .Select(candidate => new PostIntakePlayer(

                    IntakeIdentityMapper.FromSave(candidate, PersonalityOf(save, candidate))))

                .OrderByDescending(player => player.PotentialAbility)

                .ToList();



            return new SaveIntakeSnapshot(SaveIntakeStage.Announced, savePath, name,

                save.GameDate, careerId, stampUtc, PoolCandidates: [], players,

                $"{players.Count} announced intake player(s) in {save.Eligibility.BucketName} at {save.Eligibility.ManagedClub}, read from {name} ({save.GameDate:d MMM yyyy}). " +

                "They are still in the pool, so everything here is editable: stage your changes and press Apply Changes to write them into the save.");

        }



        // Look for intake players already in the squad without contracts.

        var unsignedBoys = UnsignedSnapshot(save, savePath, name, careerId, stampUtc);

        // Boys without contracts are checked before the promoted flag, so they are shown even when
        // the intake counts as promoted.
        if (unsignedBoys is not null) return unsignedBoys;



        return save.Eligibility.IntakePromoted

            ? SaveIntakeSnapshot.Nothing(SaveIntakeStage.InactiveSave,

                $"This year's intake has already been promoted into your youth squad " +

                $"({name}, {save.GameDate:d MMM yyyy}), so there is nothing left to shape here. " +

                "The page fills again from the next youth-intake preview day.",

                savePath, name, save.GameDate, careerId, stampUtc)

            : new SaveIntakeSnapshot(SaveIntakeStage.Pool, savePath, name,

                save.GameDate, careerId, stampUtc,

                PoolCandidates: MapPool(pool, managedClubId), Players: [],

                $"{pool.Count} candidate(s) in your intake pool, read from {name} " +

                $"({save.GameDate:d MMM yyyy}). They are not players yet — FM builds them on " +

                "announcement day, rolling their hidden personalities as it does — so this is a preview: you can look at every boy, and you can alter them once the intake is announced.");

    }



    /// <returns>

    /// The identities of the boys in the save's intake pool, or null when the save has

    /// no pool.

    /// </returns>

    public IntakePoolCapture? Capture(string? savePath, uint managedClubId)

    {

        // Capture returns null for a missing save, but failures while reading the pool propagate,
        // unlike in Read.
        if (string.IsNullOrWhiteSpace(savePath) || !File.Exists(savePath)) return null;

        var pool = YouthIntakePool.ReadFromSave(savePath);

        if (pool.Count == 0) return null;

        var header = SaveHeaderReader.TryRead(savePath);

        var reference = database.EnsureReferenceData(managedClubId);

        var gameDate = header?.GameDate ?? default;

        var identity = pool.Select(candidate =>

        {

            var name = $"{reference.Names.FirstName(candidate.FirstNameId)} {reference.Names.Surname(candidate.SurnameId)?.Trim()}";

            // Unlike MapPool, this name is not trimmed, so two missing names give " " (length 1)
            // and the boy at index 0 becomes "Candidate 01".
            return new IntakePoolIdentity(

                candidate.Index, candidate.FirstNameId, candidate.SurnameId, candidate.NationCode,

                candidate.Positions, candidate.Attributes, candidate.CurrentAbility,

                candidate.PotentialAbility, name.Length > 1 ? name : $"Candidate {candidate.Index + 1:00}");

        }).ToList();

        return new IntakePoolCapture(header?.CareerId ?? 0, managedClubId, gameDate,

            FmSeason.IntakeYear(gameDate), DateTime.UtcNow, Path.GetFileName(savePath), identity);

    }



    /// <summary>

    /// Re-finds this year's boys in <paramref name="savePath"/>, using the held capture when

    /// there is one. A capture or save without a career id skips the career check.

    /// </summary>

    public SaveIntakeResolved Resolve(string? savePath, uint managedClubId, IntakePoolCapture? capture,

        IProgress<string>? progress = null)

    {

        if (string.IsNullOrWhiteSpace(savePath) || !File.Exists(savePath))

            return new SaveIntakeResolved(

                new IntakePoolResolution(IntakePoolResolutionMethod.Unresolved, [], "No save to read."),

                [], SaveIntakeSnapshot.Nothing(SaveIntakeStage.NoSaves, "No save to read."));

        var name = Path.GetFileName(savePath);

        var stampUtc = File.GetLastWriteTimeUtc(savePath);

        var header = SaveHeaderReader.TryRead(savePath);

        uint careerId = header?.CareerId ?? 0;

        // The career check runs only when both the capture and the save carry a non-zero id. A
        // zero on either side lets the save through.
        if (capture is not null && capture.CareerId != 0 && careerId is not 0 && careerId != capture.CareerId)

        {

            var refused = $"{name} is a different career ({careerId}) from the one this intake was " +

                $"captured in ({capture.CareerId}), so its sixteen are not in this save.";

            // careerId can only be non-zero when the header was read, so header is not null here.
            return new SaveIntakeResolved(

                new IntakePoolResolution(IntakePoolResolutionMethod.Unresolved, [], refused),

                [], SaveIntakeSnapshot.Nothing(SaveIntakeStage.NoSaves, refused,

                    savePath, name, header!.GameDate, careerId, stampUtc));

        }



        progress?.Report($"Opening {name}…");

        var save = database.Open(savePath, progress is null ? null : new ProgressText(progress));

        progress?.Report("Finding this year's intake…");

        var resolution = capture is null ? save.ResolveWithoutCapture() : save.Resolve(capture);



        var post = new List<PostIntakePlayer>();

        foreach (var match in resolution.Matches)

        {

            // A match with no uid, or whose uid the save no longer holds, is dropped from the list
            // rather than shown.
            if (match.Uid is not { } uid) continue;

            var candidate = save.PlayerOf(uid);

            if (candidate is null) continue;

            post.Add(new PostIntakePlayer(IntakeIdentityMapper.FromSave(candidate,

                PersonalityOf(save, candidate))));

        }



        // The stage is PostIntake only if at least one boy was actually found in this save.
        var stage = post.Count > 0 ? SaveIntakeStage.Announced : SaveIntakeStage.InactiveSave;

        var snapshot = new SaveIntakeSnapshot(stage, savePath, name, save.GameDate,

            careerId, stampUtc, PoolCandidates: [],

            Players: [.. post.OrderByDescending(p => p.PotentialAbility)],

            resolution.Explanation);

        return new SaveIntakeResolved(resolution, post, snapshot);

    }



    /// <summary>The name and nation tables for the managed club.</summary>

    public IntakeReferenceData Reference(uint managedClubId)

        => database.EnsureReferenceData(managedClubId);



    /// <summary>

    /// Reference tables for decoding names without a game database: empty name tables and

    /// the embedded nation tables.

    /// </summary>

    public static IntakeReferenceData RenderReference(int clubNationId)

        => new(NameTables.Empty, EmbeddedNations.Value, EmbeddedNationCodes.Value, clubNationId);



    /// <summary>

    /// Draws a first name and surname for a boy of the given nation, or null when none

    /// can be drawn.

    /// </summary>

    public (uint FirstNameId, uint SurnameId, string Name)? DrawName(int nationId, Random rng)

    {

        // A null rng throws before the try block. Every later failure returns null instead.
        ArgumentNullException.ThrowIfNull(rng);

        try

        {

            if (database.EnsureNationNames().Draw(nationId, rng) is not (var fid, var sid))

                return null;

            var reference = database.EnsureReferenceData();

            var name = $"{reference.Names.FirstName(fid)} {reference.Names.Surname(sid)?.Trim()}";

            // If both name lookups come back empty, the result is " ", which counts as no name.
            return name.Length > 1 ? (fid, sid, name) : null;

        }

        catch (Exception)

        {

            return null;

        }

    }



    /// <summary>

    /// Verifies the save file has not been replaced since <see cref="Read"/>, builds the

    /// byte edits for each boy, applies them to a side file through

    /// <see cref="YouthIntakeSave.ApplyGameDbEdits"/>, and replaces the save with it via

    /// <see cref="SaveBackup.Replace"/> once every edit is verified.

    /// </summary>
    public SaveIntakeApplyResult Apply(SaveIntakeSnapshot snapshot,
        IReadOnlyList<SaveIntakeEdit> edits, IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(edits);

        // Apply refuses to run if the save's last-write time differs from the stamp taken when it
        // was read, because edits built against an older state of the file could overwrite
        // whatever the game has saved since.
        if (File.GetLastWriteTimeUtc(snapshot.SavePath) != snapshot.SaveStampUtc)
            throw new InvalidOperationException(
                $"The save file has changed since it was read — Football Manager has saved over it. Refresh to read the new state, then apply again.");

        progress?.Report($"Opening your save…");
        var save = database.OpenCurrent(snapshot.SavePath);
        var skipped = new List<string>();

        var planned = new List<SaveByteEdit>();
        // Index boys by uid for fast resolution of each change to its bucket record.
        var byUid = save.Candidates.ToDictionary(candidate => candidate.Uid);
        foreach (var edit in edits)
        {
            // A uid that has left the candidate bucket is reported as not written, and the
            // remaining edits still go ahead.
            if (!byUid.TryGetValue(edit.Uid, out var candidate))
            {
                skipped.Add($"{edit.Change.Who}: NOT written — uid {edit.Uid} is not in the save's candidate bucket any more.");
                continue;
            }

            progress?.Report($"Building the edits for {edit.Change.Who}…");
            var spec = ToSpec(edit);
            // BuildPlayerEdits adds to the shared planned list; what it returns is only the
            // per-boy report, which is recorded for written boys too.
            var reported = save.BuildPlayerEdits(candidate, spec, planned);
            skipped.Add($"{edit.Change.Who}: {string.Join(", ", reported)}");
        }

        // When no edit differs from the save, nothing is written and the backup path stays empty.
        if (planned.Count == 0)
        {
            return new SaveIntakeApplyResult(snapshot.SavePath, BackupPath: "", 0, 0,
                [.. skipped, "Nothing differed from what the save already holds, so nothing was written."]);
        }

        // The edits go to a side file next to the save, and the save itself is replaced only after
        // every edit has been verified there.
        var sidecar = snapshot.SavePath + ".applying";
        var applied = save.ApplyGameDbEdits(planned, sidecar,
            progress is null ? null : new ProgressText(progress));
        // If any edit fails verification, the side file is deleted and the original save is never
        // replaced.
        if (applied.EditsVerified != applied.EditsWritten)
        {
            File.Delete(sidecar);
            throw new InvalidOperationException(
                $"Only {applied.EditsVerified} of {applied.EditsWritten} edits verified on the " +
                $"rewritten file, so the save was left untouched. Refresh and try again.");
        }

        progress?.Report($"Backing up your save…");
        // Replace returns the backup path, which is reported back so the operator can find the
        // previous save.
        var backup = SaveBackup.Replace(snapshot.SavePath, sidecar);
        return new SaveIntakeApplyResult(snapshot.SavePath, backup, applied.EditsWritten,
            applied.EditsVerified, skipped);
    }

    /// <summary>
    /// Converts the operator's change into the save's edit spec. Null or non-positive values mean
    /// that field is left as it is.
    /// </summary>
    static FMDatabase.Save.YouthPlayerEditSpec ToSpec(SaveIntakeEdit edit)
    {
        var change = edit.Change;
        // Sparse: only slots with a positive value are written.
        Dictionary<string, int>? attributes = null;
        if (change.Attributes is { Count: > 0 } values)
        {
            attributes = [];
            foreach (var slot in PersonRecord.AttributeOffsets)
            {
                // A change list shorter than the offset table leaves the higher slots untouched
                // instead of failing; for example, 10 values can write at most slots 0–9.
                if (slot.Key >= values.Count) continue;
                if (values[slot.Key] <= 0) continue;
                attributes[slot.Value] = values[slot.Key];
            }
        }

        // A nation id that is null or 0 leaves the boy's nation unchanged. Any other id is
        // converted to the save's dense code.
        var nationDense = change.NationId is > 0 && change.NationId is not null
            ? Nations.Value.DenseCode(change.NationId.Value)
            : null;

        // An ability that is null or 0 leaves the stored ability as it is. A rename needs both
        // name ids, so a first-name id on its own renames nothing.
        return new FMDatabase.Save.YouthPlayerEditSpec(
            Attributes: attributes,
            CurrentAbility: change.CurrentAbility is > 0 ? change.CurrentAbility : null,
            PotentialAbility: change.PotentialAbility is > 0 ? change.PotentialAbility : null,
            Positions: change.Positions,
            Personality: change.Personality,
            HeightCm: change.HeightCm,
            TraitMask: change.TraitMask,
            NameIds: edit is { RenameFirstNameId: { } givenRename, RenameSurnameId: { } surnameRename }
                ? (givenRename, surnameRename)
                : null,
            NationDenseCode: nationDense);
    }



    /// <summary>Whether the save's date in FM is the intake season, February–July.</summary>

    public static bool InIntakeSeason(DateOnly? gameDate) => gameDate is { Month: >= 2 and <= 7 };



    static SaveIntakeSnapshot? UnsignedSnapshot(YouthIntakeSave save, string savePath, string saveName,

        uint careerId, DateTime stamp)

    {

        // Returning null lets the caller fall through to the next stage.
        if (save.Unsigned.Count == 0) return null;

        var players = save.Unsigned

            .Select(boy => new PostIntakePlayer(IntakeIdentityMapper.FromSave(boy, PersonalityOf(save, boy))))

            .OrderByDescending(player => player.PotentialAbility)

            .ToList();

        return new SaveIntakeSnapshot(SaveIntakeStage.Unsigned, savePath, saveName,

            save.GameDate, careerId, stamp, PoolCandidates: [], players,

            $"{players.Count} intake player(s) in the {save.UnsignedSquad} at {save.Eligibility.ManagedClub} " +

            $"without contracts yet, read from {saveName} ({save.GameDate:d MMM yyyy}). " +

            "Offer them contracts in Football Manager. They are no longer candidates, so nothing here can edit them.");

    }



    /// <summary>

    /// The hidden personality the save holds for an intake boy, or null when the save has

    /// none for this boy.

    /// </summary>

    static IReadOnlyList<int>? PersonalityOf(YouthIntakeSave save, YouthIntakePlayer candidate)

    {

        // A boy with fewer than 8 stored personality values gets null, and any values past the
        // eighth are dropped.
        if (save.BioOf(candidate.Uid) is not { Personality: { Length: >= 8 } values })

            return null;

        List<int> personality = [.. values.Take(8).Select(value => (int)value)];

        return personality;

    }



    IReadOnlyList<IntakeCandidate> MapPool(IReadOnlyList<YouthPoolCandidate> pool, uint managedClubId)

    {

        var reference = database.EnsureReferenceData(managedClubId);

        List<IntakeCandidate> mapped = [

            .. pool.Select(candidate =>

            {

                var given = reference.Names.FirstName(candidate.FirstNameId);

                var surname = reference.Names.Surname(candidate.SurnameId);

                // After trimming, a blank or single-character name falls back to the numbered
                // label; index 4 becomes "Candidate 05".
                var name = $"{given} {surname}".Trim();

                return new IntakeCandidate(candidate.Index, (ulong)candidate.Anchor,

                    candidate.Positions, candidate.Attributes,

                    name.Length > 1 ? name : $"Candidate {candidate.Index + 1:00}",

                    candidate.FirstNameId, candidate.SurnameId,

                    candidate.CurrentAbility, candidate.PotentialAbility, candidate.NationCode,

                    0, 0, true);

            })

        ];

        return mapped;

    }



    /// <summary>
    /// Forwards only the message text from database progress reports to the page's string progress.
    /// </summary>
    private sealed class ProgressText(IProgress<string> inner) : IProgress<YouthIntakeProgress>

    {

        public void Report(YouthIntakeProgress value) => inner.Report(value.Message);

    }



    /// <summary>

    /// Nation tables, loaded once and shared by every read.

    /// </summary>

    static readonly Lazy<NationIndex> Nations = new(NationIndex.Load);

    /// <summary>
    /// Each Lazy loads its table on first use only, and by default concurrent first reads wait for
    /// that single load.
    /// </summary>
    static readonly Lazy<NationTable> EmbeddedNations = new(FMDatabase.NationTable.Load);

    static readonly Lazy<NationIndex> EmbeddedNationCodes = new(NationIndex.Load);

}
