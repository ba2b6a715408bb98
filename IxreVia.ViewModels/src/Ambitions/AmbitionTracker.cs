using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Competitions;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>
/// One of your own ambitions, judged.
/// <see cref="Sentence"/> is the line in your words, for your viewport;
/// <see cref="Tag"/> the same kind of goal in a few words, for a list.
/// </summary>
public sealed record EvaluatedAmbition(Ambition Ambition, AmbitionVerdict Verdict, string Sentence, string Tag, string Source);

/// <summary>
/// The page's whole answer at once. <see cref="Document"/> is your ambitions as saved;
/// <see cref="Facts"/> what the save says now.
/// Two names, for two jobs: <see cref="Document"/> for files and the
/// context panel, <see cref="Facts"/> for judging. <see cref="SaveLabel"/> names the open
/// save, so the page can say which save `Facts` were read from - note that <see cref="Facts"/>
/// is null when no save is open, so the name can't ride on it.
/// </summary>
public sealed record AmbitionsSnapshot(AmbitionsDocument Document, AmbitionFacts? Facts, IReadOnlyList<ImportedCompetition> Competitions, IReadOnlyList<EvaluatedAmbition> Current, string? Problem, string SaveLabel = "")
{
    /// <summary>
    /// No save label is given, so the page shows none.
    /// </summary>
    public static AmbitionsSnapshot Empty(string? problem) =>
        new(new AmbitionsDocument(), null, Array.Empty<ImportedCompetition>(), Array.Empty<EvaluatedAmbition>(), problem);

    /// <summary>True when there's a save to read against.</summary>
    public bool HasFacts => Facts is not null;
}

/// <summary>
/// The ambitions page's brain: your list, the save's facts, and the verdict on each.
/// Stateful, not a command - it fires <see cref="Changed"/> for the page to apply.
/// </summary>
public sealed class AmbitionTracker
{
    /// <summary>
    /// The same Web options (camelCase names, case-insensitive reading) are used to read and write,
    /// so saved files read back.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly ICareerGateway _gateway;
    private readonly IPageStateStore _pages;
    private readonly ICareerContext _careers;
    private readonly IAmbitionSeasonSource _season;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string? _careerKey;
    private AmbitionsDocument _document = new();
    private AmbitionsSnapshot? _last;

    public AmbitionTracker(ICareerGateway gateway, IPageStateStore pages, ICareerContext careers, IAmbitionSeasonSource season)
    {
        _gateway = gateway;
        _pages = pages;
        _careers = careers;
        _season = season;
    }

    /// <summary>The career this tracker's state is for, or null if none has been read.</summary>
    public string? CareerKey => _careerKey;

    /// <summary>The last snapshot read, or null if none has been.</summary>
    public AmbitionsSnapshot? Last => _last;

    /// <summary>Fired with each load and each change; the page replaces its lists from these.</summary>
    public event Action<AmbitionsSnapshot>? Changed;

    /// <summary>
    /// Reads the document and the save's facts, judges every ambition, and - if anything
    /// new happened - writes back the recorded line.
    /// A failed gateway read yields a snapshot whose <see cref="AmbitionsSnapshot.Problem"/> names what failed.
    /// </summary>
    public async Task<AmbitionsSnapshot> LoadAsync(CancellationToken ct = default)
    {
        // The gate keeps a load and a mutation from replacing _document and _last at the same
        // time.
        await _gate.WaitAsync(ct);
        try
        {
            var snapshot = await ReadAsync(ct);
            _last = snapshot;
            Changed?.Invoke(snapshot);
            return snapshot;
        }
        finally { _gate.Release(); }
    }

    private async Task<AmbitionsSnapshot> ReadAsync(CancellationToken ct)
    {
        var career = await _careers.EnsureLoadedAsync();
        if (career is not { IsReady: true })
        {
            // Covers both no career and one that isn't ready yet, using the career's own reason
            // when there is one.
            _careerKey = null;
            return AmbitionsSnapshot.Empty(career?.Unavailable ?? "No career is open.");
        }

        try
        {
            var documentRead = _pages.AmbitionsAsync(career.Key, ct);
            var trophiesRead = _gateway.TrophiesAsync(career.Key, ct);
            var competitionsRead = _gateway.CompetitionsAsync(career.Key, ct);
            var cabinetRead = _pages.CompetitionTrackerAsync(career.Key, ct);
            // Money is optional: older games don't expose it, and a rule about money
            // can still say something later.
            var balanceRead = OptionalAsync(_gateway.ManagedClubBalanceAsync(career.Key, ct));
            var budgetRead = OptionalAsync(_gateway.ManagedClubTransferBudgetAsync(career.Key, ct));
            var movesRead = OptionalAsync(_gateway.ManagedClubMovesAsync(career.Key, ct));
            // The wage bill is optional for the same reason.
            var wagesRead = OptionalAsync(_gateway.ManagedClubWageBillAsync(career.Key, ct));
            // The wage BUDGET, read beside the bill because the two together are what a
            // budget rule asks.
            var wageBudgetRead = OptionalAsync(_gateway.ManagedClubWageBudgetAsync(career.Key, ct));
            // Optional too: needs the game running.
            var seasonRead = SafeSeasonAsync(ct);
            // Every request in flight at once, rather than queued one behind the last -
            // waiting here collects all of them.
            await Task.WhenAll(documentRead, trophiesRead, competitionsRead, cabinetRead, balanceRead, budgetRead, movesRead, wagesRead, wageBudgetRead, seasonRead);

            // The career key is set only once every required read has succeeded. Until then
            // ChangeAsync drops all edits.
            _careerKey = career.Key;
            // The document is parsed before the date check, so the page still gets the saved list
            // when the date is missing.
            var saved = Parse(await documentRead);
            _document = saved ?? new AmbitionsDocument();
            var season = await seasonRead;
            // The live season read's game date wins; without it, the save's own date is used.
            var date = season?.GameDate ?? career.SaveGameDate;
            if (date is not { } gameDate)
            {
                // Without a date nothing is judged, but the document, competitions and save label
                // are still returned.
                return new AmbitionsSnapshot(_document, null, await competitionsRead, Array.Empty<EvaluatedAmbition>(), "The save's game date could not be read.", career.SaveLabel);
            }

            var competitions = await competitionsRead;
            var cabinet = Tally(await cabinetRead, competitions, await trophiesRead);
            var balance = await balanceRead;
            var transferBudget = await budgetRead;
            var wageBill = await wagesRead;
            var wageBudget = await wageBudgetRead;
            // Note edits _document in place. The file is written only when it reports a change
            // and the saved file could be read.
            var note = Note(_document, gameDate, balance, season?.League, transferBudget, wageBill, wageBudget);
            if (note && saved is not null)
            {
                await SaveAsync(ct);
            }

            // Built after Note, so the checkpoints the facts carry already include this week's
            // note.
            var facts = new AmbitionFacts(gameDate, await trophiesRead, cabinet, season?.League, season?.Runs ?? Array.Empty<CompetitionRun>(), balance, _document.Checkpoints, _document.CareerStartSeason, transferBudget, await movesRead, wageBill, wageBudget);

            return new AmbitionsSnapshot(_document, facts, competitions, Judge(_document, facts), Problem: null, career.SaveLabel);
        }
        catch (GatewayException exception)
        {
            // Task.WhenAll rethrows a required read's failure here. Optional reads have already
            // turned theirs into null.
            _careerKey = null;
            return AmbitionsSnapshot.Empty($"Your ambitions could not be read: {exception.Message}");
        }
    }

    // Optional reads: a failed one yields the default rather than failing the whole load.
    private static async Task<T?> OptionalAsync<T>(Task<T> read)
    {
        // Only GatewayException is absorbed. Any other failure still fails the whole load.
        try { return await read; }
        catch (GatewayException) { return default; }
    }

    // The season fact is a bonus on top of the document: only a running game has one,
    // and a game away must not cost you your ambitions.
    private async Task<AmbitionSeasonFacts?> SafeSeasonAsync(CancellationToken ct)
    {
        // Cancellation and out-of-memory are let through. Everything else, the game being absent
        // included, gives no season facts.
        try { return await _season.ReadAsync(ct); }
        catch (Exception exception) when (exception is not (OutOfMemoryException or OperationCanceledException))
        {
            return null;
        }
    }

    /// <summary>Judges each ambition - a pure projection, shared with the tests.</summary>
    public static IReadOnlyList<EvaluatedAmbition> Judge(AmbitionsDocument document, AmbitionFacts facts) =>
        document.Ambitions.Select(a => new EvaluatedAmbition(
            a,
            AmbitionEvaluator.Evaluate(a, facts),
            AmbitionKinds.Sentence(a, facts.Cabinet?.Name),
            AmbitionKinds.Tag(a),
            AmbitionKinds.Source(a, facts)
        )).ToList();

    // --- mutations: each saves first, then re-judges, so "about this save" and "as recorded" stay honest ---

    public Task AddAsync(Ambition ambition, CancellationToken ct = default) =>
        ChangeAsync(document =>
        {
            // A new ambition starts watching from the current date and season; baselines
            // the page already set win, so stamp only those that weren't given.
            if (_last?.Facts is { } facts)
            {
                // The date and season are always restamped, while baselines keep any value already
                // set. With no facts nothing is stamped.
                ambition.SetOn = facts.Today;
                ambition.SetSeason = facts.Season;
                ambition.BaselineBalance ??= facts.Balance;
                ambition.BaselineTransferBudget ??= facts.TransferBudget;
            }
            document.Ambitions.Add(ambition);
        }, ct);

    public Task RemoveAsync(string id, CancellationToken ct = default) =>
        ChangeAsync(document => document.Ambitions.RemoveAll(a => a.Id == id), ct);

    public Task ToggleRepeatAsync(string id, CancellationToken ct = default) =>
        ChangeAsync(document =>
        {
            var ambition = document.Ambitions.FirstOrDefault(a => a.Id == id);
            if (ambition is null)
            {
                return;
            }
            // Only ThisSeason and EverySeason swap, and only toward EverySeason when the kind
            // allows it. Any other period is left as is.
            ambition.Period = ambition.Period switch
            {
                AmbitionPeriod.ThisSeason when AmbitionKinds.PeriodsFor(ambition.Kind).Contains(AmbitionPeriod.EverySeason) => AmbitionPeriod.EverySeason,
                AmbitionPeriod.EverySeason => AmbitionPeriod.ThisSeason,
                _ => ambition.Period
            };
        }, ct);

    public Task SetCareerStartAsync(int? season, CancellationToken ct = default) =>
        ChangeAsync(document => document.CareerStartSeason = season, ct);

    private async Task ChangeAsync(Action<AmbitionsDocument> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Before any successful load there is no career to save under, so the change is
            // discarded and nothing fires.
            if (_careerKey is null)
            {
                return;
            }
            change(_document);
            await SaveAsync(ct);

            // Re-judges against the facts already read, with the new checkpoints and start season,
            // without reading the save again. With no facts, no event fires.
            if (_last is { Facts: { } facts } last)
            {
                var refreshed = facts with
                {
                    Checkpoints = _document.Checkpoints,
                    CareerStartSeason = _document.CareerStartSeason
                };
                _last = last with { Document = _document, Facts = refreshed, Current = Judge(_document, refreshed) };
                Changed?.Invoke(_last);
            }
        }
        finally { _gate.Release(); }
    }

    private Task SaveAsync(CancellationToken ct)
    {
        var career = _careerKey;
        if (career is null)
        {
            return Task.CompletedTask;
        }
        return _pages.SaveAmbitionsAsync(career, JsonSerializer.Serialize(_document, Json), ct);
    }

    /// <summary>
    /// Called on every load. A date in the same week replaces the latest note, so opening the
    /// save twice is harmless; a new week adds one; an earlier date changes nothing.
    /// The answer is whether anything the document holds actually changed - the
    /// caller writes the file only then, so merely judging an old save never rewrites it.
    /// </summary>
    public static bool Note(AmbitionsDocument document, DateOnly date, long? balance, AmbitionLeague? league, long? transferBudget = null, long? wageBill = null, long? wageBudget = null)
    {
        var note = new AmbitionCheckpoint
        {
            GameDate = date,
            Season = AmbitionSeasons.Of(date),
            BalanceGbp = balance,
            TransferBudgetGbp = transferBudget,
            WageBillGbp = wageBill,
            WageBudgetGbp = wageBudget,
            Club = league?.Club,
            League = league?.Name,
            Position = league?.Position,
            Teams = league?.Teams,
            Played = league?.Played,
            Games = league?.Games
        };

        var last = document.Checkpoints.Count is > 0 ? document.Checkpoints[^1] : null;
        // A date older than the last note (an earlier save being judged) leaves the history
        // untouched and asks for no write.
        if (last is not null && date < last.GameDate)
        {
            return false;
        }
        // Weeks run Monday to Sunday. DayNumber 0 is Monday 1 January of year 1, so WeekOf steps
        // back to that week's Monday and divides by 7. For example, a Wednesday with DayNumber 9
        // gives (9 - 2) / 7 = 1.
        if (last is not null && WeekOf(last.GameDate) == WeekOf(date))
        {
            // Same compares only dates, money and Position/Played. A note that differs only in
            // club, league name or team counts is treated as unchanged and not written.
            if (Same(last, note))
            {
                return false;
            }
            // Replacing rather than appending keeps at most one checkpoint per week.
            document.Checkpoints[^1] = note;
            return true;
        }
        document.Checkpoints.Add(note);
        return true;
    }

    /// <summary>The week a game date is in: Monday to Sunday.</summary>
    private static int WeekOf(DateOnly date) => (date.DayNumber - (((int)date.DayOfWeek + 6) % 7)) / 7;

    /// <summary>
    /// Two notes say the same thing when nothing the document turns on moved - including the
    /// standing.
    /// </summary>
    private static bool Same(AmbitionCheckpoint a, AmbitionCheckpoint b) =>
        a.GameDate == b.GameDate
        && a.BalanceGbp == b.BalanceGbp
        && a.TransferBudgetGbp == b.TransferBudgetGbp
        && a.WageBillGbp == b.WageBillGbp
        && a.WageBudgetGbp == b.WageBudgetGbp
        && a.Position == b.Position
        && a.Played == b.Played;

    // --- the facts, from the save the app has already read ---

    /// <summary>The cabinet, from the save the app has already read. Pure, and shared with the tests.</summary>
    public static CabinetTally Tally(CompetitionTrackerStateDto state, IReadOnlyList<ImportedCompetition> competitions, IReadOnlyList<ManagerTrophyDto> trophies)
    {
        // A null state is accepted here; the catalogue is handed a null key.
        var template = CompetitionTemplateCatalog.Template(state?.TemplateKey);
        if (template.Legs is not { } legs)
        {
            // With no legs there is nothing to count, and the final flag marks the tally as having
            // no legs.
            return new CabinetTally(template.Name, 0, 0, 0, 0, true);
        }

        var won = 0;
        var asked = 0;
        var tracked = 0;
        foreach (var leg in legs)
        {
            var legWon = true;
            foreach (var key in leg.Competitions)
            {
                var target = CompetitionTemplateCatalog.Find(key);
                // Keys the catalogue doesn't know are skipped. They neither count as tracked nor
                // stop the leg from counting as won.
                if (target is null)
                {
                    continue;
                }
                tracked++;
                var loaded = CompetitionTemplateCatalog.Match(target, competitions);
                // The larger of the competition's own win count and the manager's trophy records
                // for it is used, so either source alone is enough to mark it won.
                var wins = loaded is null
                    ? 0
                    : Math.Max(loaded.Wins, trophies.Count(t => t.CompetitionId == loaded.Id));
                if (wins > 0)
                {
                    won++;
                }
                else
                {
                    legWon = false;
                }
            }
            // A leg with no competitions is never counted as asked.
            if (legWon && leg.Competitions.Count > 0)
            {
                asked++;
            }
        }

        return new CabinetTally(template.Name, asked, legs.Count, won, tracked, false);
    }

    private static AmbitionsDocument? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new AmbitionsDocument();
        }
        try
        {
            // A JSON "null" yields an empty document. Malformed text yields null: the load goes on
            // with an empty document, but never writes it over the file.
            return JsonSerializer.Deserialize<AmbitionsDocument>(json, Json) ?? new AmbitionsDocument();
        }
        catch (JsonException)
        {
            return null;
        }
    }

}
