using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Players;
using IxreVia.ViewModels.Charts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Stats;

public sealed partial class DetailedStatsViewModel
{
    /// <summary>Loads the selected career unless it is the one already loaded.</summary>
    /// <returns>A task that completes when the career is loaded.</returns>
    public async Task EnsureLoadedAsync()
    {
        CareerHandle? career = await _careers.EnsureLoadedAsync();
        // A null career always falls through to LoadAsync, so the status line explains why nothing
        // is loaded.
        if (career is not null && career.IsSameData(_loaded))
        {
            return;
        }

        await LoadAsync();
    }

    /// <summary>Reads the selected career's search context: its name, player count, seasons, nations
    /// and leagues.</summary>
    /// <returns>A task that completes when the search context has been read and applied to the UI.</returns>
    public async Task LoadAsync()
    {
        // Columns are restored before any data. Only the first call on this instance actually
        // reads them.
        await RestoreColumnsAsync();
        CareerHandle? career = await _careers.EnsureLoadedAsync();
        IsDatabaseAvailable = career is { IsReady: true };
        // Set before the early return, so a career that is not ready still shows its label. A
        // non-blank label from the context replaces it below.
        SaveName = career?.SaveLabel ?? string.Empty;
        if (career is null || !IsDatabaseAvailable)
        {
            StatusLine = career?.Unavailable ?? "No career is selected.";
            return;
        }

        CareerSearchContextDto context;
        try
        {
            context = await _gateway.SearchContextAsync(career.Key);
        }
        catch (GatewayException ex)
        {
            // Only GatewayException is caught. Any other failure propagates to the caller with
            // IsDatabaseAvailable still set from the handle.
            IsDatabaseAvailable = false;
            StatusLine = "The career could not be opened: " + ex.Message;
            return;
        }

        // Recorded only after the context read succeeds, so a failed read leaves _loaded as it
        // was. EnsureLoadedAsync then reads again next time.
        _loaded = career;
        // N0 groups thousands, e.g. 12345 reads "12,345 players in the database".
        StatusLine = $"{context.PlayerCount:N0} players in the database";
        if (!string.IsNullOrWhiteSpace(context.SaveLabel))
        {
            SaveName = context.SaveLabel;
        }

        _capturedSeasons = context.Seasons;
        StoredRowCount = context.SeasonStatRowCount;

        // Start again from the first captured season.
        SelectedSeasons.Clear();
        // Cleared first so that ApplySeasons always falls back to the first captured season.
        // Without it, seasons the previous career shared with this one would stay ticked.
        ApplySeasons();

        // Blank names are dropped. When two nations share a name, only the first id is kept, so
        // the picker can restrict on that one alone.
        _nationIdsByName = context.Nations
            .Where(n => !string.IsNullOrWhiteSpace(n.Name))
            .GroupBy(n => n.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
        List<string> nations = new() { AnyNation };
        // Sorted separately, so "Any" stays first whatever the nation names are.
        nations.AddRange(_nationIdsByName.Keys.Order(StringComparer.Ordinal));
        NationOptions = nations;
        // "Any" is never a key here, so it is simply re-set to itself.
        if (!_nationIdsByName.ContainsKey(NationFilter))
        {
            // The choice may have named a country this career does not hold — reset rather than send a
            // filter that can only come back empty.
            NationFilter = AnyNation;
        }

        // A null league list reads as none. Each entry reads "Name (Nation)", or the name alone
        // when no nation is given.
        LeagueOptions = (context.Leagues ?? [])
            .Select(l => new LeagueChoice(l.Id, string.IsNullOrEmpty(l.Nation) ? l.Name : $"{l.Name} ({l.Nation})"))
            .ToList();
        var validLeagues = LeagueOptions.Select(l => l.Id).ToHashSet();
        // Leagues this career does not hold are dropped. ToList fixes the result now rather than
        // re-filtering on every enumeration.
        SelectedLeagueIds = SelectedLeagueIds.Where(validLeagues.Contains).ToList();

        // Loaded here so PlayerRestriction sees the current shortlist ids when a search builds its
        // filter.
        await _shortlist.EnsureLoadedAsync();

        // Only the empty case writes a summary here. Otherwise the previous search's summary stays
        // until the next page loads.
        if (!HasSeasons)
        {
            ResultSummary = "This career holds no captured seasons. Import a save to capture the one it is in — FM discards the detailed layer at rollover, so a season not captured before then is gone.";
        }

        RaiseChanged();
    }

    /// <summary>Clears the result summary and detail ahead of a fresh page load.</summary>
    public Task SearchAsync()
    {
        // This does not query. It clears the text, and the grid's paging then calls LoadPageAsync,
        // which refills both lines.
        ResultSummary = string.Empty;
        ResultDetail = string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>One bubble-chart run: the filtered season set in the engine, at most 5000 lines,
    /// ranked by the grid's own sort column (the list's active sort, not a chart-specific order).</summary>
    /// <param name="x">The <c>Name</c> of the x-axis statistic.</param>
    /// <param name="y">The <c>Name</c> of the y-axis statistic.</param>
    /// <param name="size">The <c>Name</c> of the size statistic.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The loaded chart, or <c>null</c> when no career is open or captured.</returns>
    public async Task<BubbleChartSpec?> LoadChartAsync(string x, string y, string? size, CancellationToken ct = default)
    {
        if (!IsDatabaseAvailable || !HasSeasons || _loaded is null)
        {
            return null;
        }

        // All names are validated before any gateway call. An unknown name throws
        // ArgumentException, while a null size means uniform bubbles.
        SeasonStatField xField = SeasonStatFields.Find(x)
            ?? throw new ArgumentException($"Unknown statistic '{x}'.", nameof(x));
        SeasonStatField yField = SeasonStatFields.Find(y)
            ?? throw new ArgumentException($"Unknown statistic '{y}'.", nameof(y));
        SeasonStatField? sizeField = size is null
            ? null
            : SeasonStatFields.Find(size) ?? throw new ArgumentException($"Unknown statistic '{size}'.", nameof(size));

        // The same filter the grid uses.
        SeasonStatsFilter filter = BuildFilter();
        // The cap is 5000 points. It uses the grid's own sort, so the chart holds the same leading
        // rows the grid would list.
        SeasonStatChartRequest request = new(filter, x, y, size,
            new SortSpec(SortColumn, SortDescending), 5000);
        // Chart data bypasses the page cache and is fetched on every call.
        SeasonStatChartResponse data = await _gateway.ChartSeasonStatsAsync(_loaded.Key, request, ct);
        var spec = new BubbleChartSpec
        {
            X = xField,
            Y = yField,
            Size = sizeField,
            PerNinety = filter.PerNinety,
            Data = data,
            LabelTop = ChartLabelTop,
            ShowFrontier = ChartFrontier,
        };
        // SortColumn may name a non-statistic column such as "Name". Find then returns null and
        // the raw name is shown.
        SeasonStatField? sortField = SeasonStatFields.Find(SortColumn);
        spec.SortedBy = sortField is not null ? BubbleChartSpec.ShortTitle(sortField) : SortColumn;
        return spec;
    }

    /// <summary>Searches one window of the season-statistics table.
    ///
    /// The server totals the match before windowing it, so <c>total</c> is always the figure for the
    /// whole search and paging can never disagree with it. A failed query is reported in the summary
    /// line and comes back empty.</summary>
    /// <param name="skip">Zero-based row to start at.</param>
    /// <param name="take">Rows to take from there.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The page and the total; zero while no career or season is available.</returns>
    public async Task<(IReadOnlyList<SeasonStatRow> Rows, int Total)> LoadPageAsync(int skip, int take, CancellationToken ct = default)
    {
        if (!IsDatabaseAvailable || !HasSeasons || _loaded is null)
        {
            return ([], 0);
        }

        IsBusy = true;
        try
        {
            SeasonStatsFilter filter = BuildFilter();
            SortSpec sort = new(SortColumn, SortDescending);
            SeasonStatsSearchRequest request = new(
                filter, new[] { sort }, skip, take);

            // A page already fetched for the same search is served from the cache.
            string key = GridPageCache<SeasonStatsPage>.KeyFor(_loaded, request);
            if (!_pages.TryGet(key, out SeasonStatsPage? page))
            {
                // Only a page that arrived is cached. A throwing query skips Add, so the same
                // request will query again.
                page = await _gateway.SearchSeasonStatsAsync(_loaded.Key, request, ct);
                _pages.Add(key, page);
            }

            ResultSummary = Summarise(page);
            ResultDetail = Detail(page);
            // The checked cast throws OverflowException for a total above int.MaxValue. The catch
            // below turns it into "Query failed", overwriting the summary just written.
            return (page.Rows, checked((int)page.TotalCount));
        }
        catch (Exception ex)
        {
            // Every exception lands here, cancellation included, and is reported as a failed query
            // with an empty page.
            ResultSummary = "Query failed: " + ex.Message;
            ResultDetail = string.Empty;
            return ([], 0);
        }
        finally
        {
            // Cleared on every path, including failure, so the busy indicator cannot stick.
            IsBusy = false;
        }
    }

    /// <summary>Restores every filter control to its initial state and searches again.</summary>
    /// <returns>A task that completes when the search triggered by the reset has finished.</returns>
    public async Task ResetAsync()
    {
        Search = string.Empty;
        ClubSearch = string.Empty;
        NationFilter = AnyNation;
        NewgenFilter = "All players";
        MinAge = 0;
        MaxAge = OpenEndedAge;
        MinWageGbpPerWeek = 0;
        MaxWageGbpPerWeek = 0;
        InShortlistOnly = false;
        SelectedLeagueIds = [];
        ChartSelection = null;
        ScopeFilter = SeasonTotalScope;
        PerNinety = false;
        PercentilePeers = SeasonPercentilePeers.League;
        SeniorOnly = false;
        MinSeasons = 1;
        SeasonAggregator = "Average";
        CombineSelectedSeasons = false;
        AggregatorOverrides.Clear();
        StatFilters.Clear();
        Positions.Clear();
        foreach (PlayerColumn choice in PositionChoices)
        {
            _ = Positions.Add(choice.Header);
        }

        SelectedSeasons.Clear();
        // Index 0 is the sentinel, so more than one entry means at least one captured season.
        if (SeasonOptions.Count > 1)
        {
            _ = SelectedSeasons.Add(SeasonOptions[1]); // the first captured season.
        }

        SortColumn = "Minutes";
        SortDescending = true;
        RaiseChanged();
        // The reset's search only clears the summary. The fresh rows come from the grid's next
        // LoadPageAsync.
        await SearchAsync();
    }

    /// <summary>Adds a statistic filter row on the first statistic, with a minimum of 900.</summary>
    public void AddStatFilter()
    {
        StatFilters.Add(new SeasonStatFilterRow(SeasonStatFields.All[0]) { Min = 900.0 });
    }

    /// <summary>Removes a statistic filter row.</summary>
    /// <param name="row">The row to remove.</param>
    public void RemoveStatFilter(SeasonStatFilterRow row)
    {
        StatFilters.Remove(row);
    }

    /// <summary>Sorts by a grid column; choosing the sorted column again flips the direction. Text
    /// columns start ascending, the rest descending.</summary>
    /// <param name="column">The column's sort name, or one of the row's own <c>Property</c> names.</param>
    /// <returns>A task that completes when the resulting search has finished.</returns>
    public Task ToggleSortAsync(string column)
    {
        // Compared ordinally, so a name differing only in case counts as a new column.
        if (string.Equals(SortColumn, column, StringComparison.Ordinal))
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;
            // Text columns start ascending and every other column descending; re-choosing the
            // current column only flips the direction.
            SortDescending = column != "Name" && column != "Club" && column != "Season" && column != "ScopeKey";
        }

        return SearchAsync();
    }

    /// <summary>The players the search is restricted to: the shortlist, the chart selection, or both
    /// intersected; <c>null</c> for everyone.</summary>
    private List<long>? PlayerRestriction()
    {
        // A snapshot of the shortlist at the time the filter is built; null while the flag is off.
        List<long>? inList = InShortlistOnly ? _shortlist.CurrentPlayerIds.ToList() : null;
        IReadOnlyCollection<long>? selection = ChartSelection;
        if (selection is null)
        {
            return inList;
        }

        // The lists are intersected, e.g. shortlist {1, 2, 3} and selection {2, 4} give {2}.
        return inList is null ? selection.ToList() : inList.Intersect(selection).ToList();
    }

    private SeasonStatsFilter BuildFilter()
    {
        // Read once so that Aggregate, MinSeasons and the overrides all agree on a single value.
        bool combining = CombiningSeasons;
        SeasonStatsFilter filter = new()
        {
            Aggregate = combining ? CurrentAggregator : null,

            // Meaningless unless seasons are being combined — a player cannot appear in fewer than one
            // season — so it is sent as 1 otherwise.
            MinSeasons = combining ? MinSeasons : 1,
            PerNinety = PerNinety,
            PercentilePeers = PercentilePeers,
            Seasons = AverageSeasons ? [] : SelectedSeasons.Where(s => s != AllSeasonsAverage).ToList(),
            ScopeKey = ScopeFilter == EveryScope ? null : "overall",
            CompetitionTier = SeniorOnly ? "senior" : null,
            Search = string.IsNullOrWhiteSpace(Search) ? null : Search,
            Club = string.IsNullOrWhiteSpace(ClubSearch) ? null : ClubSearch,
            Age = AgeRange(),
            IsNewgen = NewgenFilterOptions.ToFilter(NewgenFilter),
            Wage = new ValueRange(MinWageGbpPerWeek <= 0 ? null : MinWageGbpPerWeek, MaxWageGbpPerWeek <= 0 ? null : MaxWageGbpPerWeek),
            PositionColumns = PositionColumns(),
            PlayerUniqueIds = PlayerRestriction(),
            DivisionIds = SelectedLeagueIds.Any() ? SelectedLeagueIds.ToList() : null,
        };
        // "Any" is never a key, so no NationId is sent for it.
        if (_nationIdsByName.TryGetValue(NationFilter, out int nationId))
        {
            filter.NationId = nationId;
        }

        // Overrides stay in AggregatorOverrides while not combining but are withheld from the
        // request.
        if (combining)
        {
            // Sent only when seasons are being combined.
            foreach ((string field, SeasonStatAggregator aggregator) in AggregatorOverrides)
            {
                filter.AggregatorOverrides[field] = aggregator;
            }
        }

        // Keyed by statistic name, so of two set rows on the same statistic the later one wins.
        foreach (SeasonStatFilterRow row in StatFilters.Where(r => r.IsSet))
        {
            filter.StatRanges[row.Field.Name] = (row.Min, row.Max);
        }

        return filter;
    }

    /// <summary>The age bounds, open-ended rather than stated at an upper bound it never reaches.</summary>
    private ValueRange AgeRange()
    {
        // A ceiling of 0 or of OpenEndedAge or above is left open. MinAge 0 with MaxAge 23 gives
        // (1, 23), and 0 with 100 gives the default range.
        int? ceiling = MaxAge > 0 && MaxAge < OpenEndedAge ? MaxAge : null;
        return MinAge > 0 || ceiling is not null
            ? new ValueRange(Math.Max(1, MinAge), ceiling)
            : default;
    }

    /// <summary>The position columns ORed together, or empty when every box is ticked — which the server
    /// reads as "no position filter at all" rather than as one that could match nobody.</summary>
    private IReadOnlyList<string> PositionColumns()
    {
        if (Positions.Count == PositionChoices.Count)
        {
            return [];
        }

        // Property names are sent, not headers, in PositionChoices order rather than the order
        // they were ticked.
        return PositionChoices.Where(c => Positions.Contains(c.Header)).Select(c => c.Property).ToList();
    }

    private static string Summarise(SeasonStatsPage page)
    {
        // N0 with plural handling, e.g. 1 gives "1 line match" and 2500 gives "2,500 lines match".
        return $"{page.TotalCount:N0} line{(page.TotalCount == 1 ? "" : "s")} match";
    }

    private string Detail(SeasonStatsPage page)
    {
        var parts = new List<string>();
        string basis = CombiningSeasons ? CombinedBasis() : SeasonBasis();
        string measure = PerNinety ? "per 90" : "season totals";
        string percentiles = PercentilePeers switch
        {
            SeasonPercentilePeers.League => "percentiles within the league",
            SeasonPercentilePeers.Weighted => "percentiles across every league, weighted by league strength",
            _ => "percentiles across every league",
        };
        parts.Add(
            $"{basis} · {measure} · {percentiles}{RateWarning()}.");

        // Said once for the page rather than on every line it concerns.
        string? gaps = DescribeMissingDetail(page.Rows);
        if (gaps is { Length: > 0 })
        {
            parts.Add(gaps + ".");
        }

        return string.Join(" ", parts);
    }

    /// <summary>What combining over really means: how many seasons are being aggregated, how, whether
    /// any column takes a different rule, and the floor beneath the sample.</summary>
    private string CombinedBasis()
    {
        string seasons = AverageSeasons
            ? "every captured season"
            : $"the {RealSelectedSeasonCount} selected seasons";
        string overrides = AggregatorOverrides.Count > 0 ? $", {AggregatorOverrides.Count} column(s) overridden" : string.Empty;
        // The floor is shown only above 1, since 1 is what is sent when no floor is wanted.
        string floor = MinSeasons > 1 ? $"; players with at least {MinSeasons} fully measured seasons" : string.Empty;
        return $"One line per player — {SeasonAggregator.ToLowerInvariant()} of {seasons}{overrides}{floor}";
    }

    /// <summary>The per-90 caveat, shown when no minutes minimum is set: a short cameo can top a per-90
    /// ranking.</summary>
    private string RateWarning()
    {
        // Only a Minutes row with a positive minimum suppresses the caveat, and the caveat appears
        // only in per-90 mode.
        bool minutesBound = StatFilters.Any(r => r.Field.Name == nameof(SeasonStatRow.Minutes) && r.Min is > 0);
        if (!PerNinety || minutesBound)
        {
            return string.Empty;
        }

        return " · no minutes filter, so a one-minute cameo outranks a season";
    }

    /// <summary>Names the selected seasons: none, the one season, or how many.</summary>
    private string SeasonBasis()
    {
        // The sentinel implies combining, so this count is never inflated by it. A set emptied by
        // ToggleSeason reads "No season selected".
        int n = SelectedSeasons.Count;
        return n switch
        {
            0 => "No season selected",
            1 => SelectedSeasons.First(),
            _ => $"{n} seasons",
        };
    }

    /// <summary>Counts every shape of match-detail missing across a page, for the Detail banner.</summary>
    /// <param name="rows">The page of rows.</param>
    /// <returns>The warning sentence to show, or empty when nothing is missing anywhere.</returns>
    private static string? DescribeMissingDetail(IReadOnlyList<SeasonStatRow> rows)
    {
        // An empty page yields an empty string, which Detail's length check skips.
        if (rows.Count == 0)
        {
            return string.Empty;
        }

        // Three distinct things, reported separately: rows with no detailed data, rows with only
        // partial detail, and rows measured over fewer seasons than they are shown as having played.
        int missing = rows.Count(r => !r.HasDetailedData);
        int partial = rows.Count(r => r.IsPartialDetail);
        // Counted only among rows that have detail, so a row is never reported both as unmeasured
        // and as short of measured seasons.
        int partialSeasons = rows.Count(r => r.HasDetailedData && r.DetailSeasonCount < r.SeasonCount);

        // Corrected rows are counted so a user can see how much of what they are reading was adjusted.
        int corrected = rows.Count(AtMcNotes.IsCorrected);

        var parts = new List<string>(4);
        if (missing > 0)
        {
            parts.Add($"{missing:N0} line{(missing == 1 ? "" : "s")} FM did not measure in detail");
        }

        if (partial > 0)
        {
            parts.Add($"{partial:N0} with partial detail, measured in only some of their matches");
        }

        if (partialSeasons > 0)
        {
            parts.Add($"{partialSeasons:N0} averaged over fewer measured seasons than shown");
        }

        if (corrected > 0)
        {
            parts.Add($"{corrected:N0} with AI matches at MC that FM26 did not track, corrected");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>The aggregator picker's options.</summary>
    public static readonly IReadOnlyList<string> AggregatorOptions = ["Average", "Weighted average", "Median", "Sum", "Min", "Max"];

    /// <summary>The display name → engine enum the picker binds to.</summary>
    private static readonly Dictionary<string, SeasonStatAggregator> AggregatorsByName = new(StringComparer.Ordinal)
    {
        ["Average"] = SeasonStatAggregator.Average,
        ["Weighted average"] = SeasonStatAggregator.WeightedAverage,
        ["Median"] = SeasonStatAggregator.Median,
        ["Sum"] = SeasonStatAggregator.Sum,
        ["Min"] = SeasonStatAggregator.Min,
        ["Max"] = SeasonStatAggregator.Max,
    };

    /// <summary>Compact column-header prefixes for each aggregator.</summary>
    private static readonly Dictionary<string, string> AggregatorShortNames = new(StringComparer.Ordinal)
    {
        ["Average"] = "Avg",
        ["Weighted average"] = "Wtd",
        ["Median"] = "Med",
        ["Sum"] = "Sum",
        ["Min"] = "Min",
        ["Max"] = "Max",
    };

    /// <summary>A league choice as the picker renders it.</summary>
    /// <param name="Id">The engine's division id.</param>
    /// <param name="Text">The row the user sees.</param>
    public sealed record LeagueChoice(int Id, string Text);
}
