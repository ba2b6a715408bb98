/*
 * Tests PlayerQuery over career files made by QueryCareer. It covers lookups by id, filtered and
 * paged queries, a save file and extra season files layered over a career, squad reads, newgen
 * flags, literal search text, refused column names, entitlement gating and integer vectors.
 */
using FMPlayerDb;
using IxreVia.Contracts;
using IxreVia.Contracts.Auth;

namespace FMPlayerDbTests;

/// <summary>The career file's read side: players, squads and the rules the reads rest on.</summary>
public sealed class QueryTests
{
    [Fact]
    public void APlayerInTheCareerFileReadsBackThroughTheQuery()
    {
        var path = QueryCareer.Create(c =>
        {
            // Ann is the only one given a wage, and it is read back as 9000.
            QueryCareer.Player(c, 101, "Ann Striker", 24, 150, ("Club", "Rovers"), ("ClubId", 7), ("WageGbpPerWeek", 9000));
            QueryCareer.Player(c, 102, "Bo Winger", 19, 120, ("Club", "Rovers"), ("ClubId", 7));
            QueryCareer.Player(c, 103, "Cy Keeper", 31, 140, ("Club", "United"), ("ClubId", 8), ("PositionSummary", "GK"));
        });

        using var query = new PlayerQuery(path);
        var ann = query.FindById(101)!;
        Assert.Equal(("Ann Striker", 24, 150, "Rovers", 9000), (ann.Name, ann.Age, ann.CurrentAbility, ann.Club, ann.WageGbpPerWeek));
        Assert.Null(query.FindById(999));

        // A filter, a sort and a page: the count is of every match, the rows are the page in order.
        var page = query.Query(new PlayerFilter { Age = new ValueRange(18, 30) }, [new SortSpec("CurrentAbility", true)], 0, 1);
        Assert.Equal(2, page.TotalCount);
        Assert.Equal([101L], page.Rows.Select(r => r.UniqueId));
        // Offset 1 with the same sort moves to the second match, Bo.
        Assert.Equal("Bo Winger", query.Query(new PlayerFilter { Age = new ValueRange(18, 30) }, [new SortSpec("CurrentAbility", true)], 1, 1).Rows.Single().Name);

        // Naming columns keeps the stored ones: a chart asking for two still gets the name.
        var narrow = query.Query(new PlayerFilter { Club = "Unit" }, [], 0, 10, ["Age"]).Rows.Single();
        Assert.Equal(("Cy Keeper", 31, "GK"), (narrow.Name, narrow.Age, narrow.PositionSummary));
    }

    [Fact]
    public void ASaveShadowsTheCareersTablesAndSeasonFilesAddTheirSeasons()
    {
        static void Season(System.Data.Common.DbConnection c, string season) => QueryCareer.Insert(c, "player_season_stats",
            ("PlayerUniqueId", 1), ("Season", season), ("ScopeKey", "overall"), ("GameDate", "2025-01-01"), ("Minutes", 900));
        // The same uid exists in the career and in the save with different names. The earlier file
        // holds only a 2023/24 season row and no player.
        var career = QueryCareer.Create(c => { QueryCareer.Player(c, 1, "In the career", 25, 140); Season(c, "2024/25"); });
        var save = QueryCareer.Create(c => QueryCareer.Player(c, 1, "In the save", 26, 150));
        var earlier = QueryCareer.Create(c => Season(c, "2023/24"));

        using var query = new PlayerQuery(career, save, seasonPaths: [earlier]);
        // The save's row wins over the career's for the same uid.
        Assert.Equal(("In the save", 150), (query.FindById(1)!.Name, query.FindById(1)!.CurrentAbility));
        // Seasons from the career file and the extra season file are listed together, newest
        // first.
        Assert.Equal(["2024/25", "2023/24"], query.ReadSeasons());
        // Opening a career with a save as writable is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new PlayerQuery(career, save, writable: true));
    }

    [Fact]
    public void TheSquadReadCarriesEachMembersWholeRow()
    {
        var path = QueryCareer.Create(c =>
        {
            QueryCareer.Player(c, 201, "Di Back", 27, 130, ("ClubId", 7), ("SquadNumber", 4));
            QueryCareer.Insert(c, "save_squads", ("Id", 1), ("ManagedClubId", 7), ("ManagedClubName", "Rovers FC"),
                ("ManagedClubShortName", "Rovers"), ("TeamCode", 70), ("TeamOrder", 0), ("DisplayName", "First Team"));
            // The member is available for team code 71 while playing in 70, and the read keeps the
            // two apart.
            QueryCareer.Insert(c, "save_squad_players", ("SquadId", 1), ("UniqueId", 201), ("TeamCode", 70), ("AvailableForTeamCode", 71));
        });

        using var query = new PlayerQuery(path);
        var member = Assert.Single(query.ReadSquadPlayers());
        Assert.Equal(("Di Back", 27, 130, 4), (member.Player.Name, member.Player.Age, member.Player.CurrentAbility, member.Player.SquadNumber));
        Assert.Equal((7L, "Rovers", "First Team", 71L), (member.ManagedClubId, member.ManagedClubShortName, member.DisplayName, member.AvailableForTeamCode));
    }

    [Fact]
    public void ANewgenIsTheStoredFlagOrTheCreatedIdBandAndAConfirmedOneIsCreatedByTheGame()
    {
        var path = QueryCareer.Create(c =>
        {
            QueryCareer.Player(c, 1, "Regular", 20, 100);
            // This uid carries no stored flag, yet it reads as a newgen because of where the id
            // falls.
            QueryCareer.Player(c, 2002000005, "Banded", 17, 90);
            // Created has bit 8 set in addition to the bit Marked has. Only with that extra bit
            // does a player pass the confirmed-only filter, as the second assertion shows.
            QueryCareer.Player(c, 3, "Created", 16, 80, ("IsNewgen", 1), ("PersonFlags", 1048576 | 8));
            QueryCareer.Player(c, 4, "Marked", 16, 80, ("IsNewgen", 1), ("PersonFlags", 1048576));
        });

        using var query = new PlayerQuery(path);
        string[] Newgens(bool confirmed) => [.. query.Query(new PlayerFilter { IsNewgen = true, ConfirmedNewgensOnly = confirmed }, [], 0, 10)
            .Rows.Select(r => r.Name).Order()];
        Assert.Equal(["Banded", "Created", "Marked"], Newgens(false));
        Assert.Equal(["Banded", "Created"], Newgens(true));
        Assert.True(query.FindById(2002000005)!.IsNewgen);
        Assert.False(query.FindById(1)!.IsNewgen);
    }

    [Fact]
    public void SearchTextMatchesLiterallyAndUnknownColumnsAreRefused()
    {
        var path = QueryCareer.Create(c =>
        {
            QueryCareer.Player(c, 1, "John", 20, 100);
            QueryCareer.Player(c, 2, "Jo_n", 20, 100);
        });

        using var query = new PlayerQuery(path);
        // The underscore is matched as itself, not as a wildcard, so "John" is not returned.
        Assert.Equal(["Jo_n"], query.Query(new PlayerFilter { Search = "Jo_" }, [], 0, 10).Rows.Select(r => r.Name));
        // A sort column that is not a known name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => query.Query(new PlayerFilter(), [new SortSpec("Name; DROP TABLE players", false)], 0, 10));
    }

    [Fact]
    public void AValueRankIsWithheldFromACallerWithoutTheEntitlement()
    {
        var path = QueryCareer.Create(c =>
            QueryCareer.Player(c, 1, "Ed", 22, 110, (MatchEngineScoreColumns.MarketSurplus, 42)));

        using var query = new PlayerQuery(path);
        Assert.Equal(42, query.FindById(1)!.MeMarketSurplus);

        // Once set to the free tier, the value rank reads as null, and sorting by it throws
        // BackroomRequiredException.
        query.Entitlements = Entitlements.For(UserTier.Free);
        Assert.Null(query.FindById(1)!.MeMarketSurplus);
        Assert.Throws<BackroomRequiredException>(() =>
            query.Query(new PlayerFilter(), [new SortSpec(MatchEngineScoreColumns.MarketSurplus, true)], 0, 10));
    }

    [Fact]
    public void IntegerVectorsReadEachColumnInOrderWithNullAsZero()
    {
        var path = QueryCareer.Create(c =>
            QueryCareer.Player(c, 1, "Fay", 22, 110, ("ClubId", 9)));

        using var query = new PlayerQuery(path);
        // Values come back in the order asked. The text column Name and the unset
        // InternationalCaps both read as 0.
        var row = Assert.Single(query.ReadIntVectors(["CurrentAbility", "InternationalCaps", "Name", "ClubId"], projected: false));
        Assert.Equal(1L, row.UniqueId);
        Assert.Equal([110L, 0, 0, 9], row.Values);
    }
}
