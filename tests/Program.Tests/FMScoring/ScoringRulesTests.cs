using FMDatabase;
using FMDatabase.Save;
using FMScoring;

namespace FMScoringTests;

/// <summary>
/// The rules the derived passes rest on: the population calibration's percentiles and curve, the
/// work-permit exemption gate and the points estimate's branches.
/// </summary>
public class ScoringRulesTests
{
    /// <summary>Three players per CA from 100 to 199, scoring CA - 1, CA and CA + 1.</summary>
    private static List<(double Ability, int CA)> Population(int from = 100, int to = 199) =>
        Enumerable.Range(from, to - from + 1).SelectMany(ca => new[] { (ca - 1.0, ca), (ca, ca), (ca + 1.0, ca) }).ToList();

    [Fact]
    public void PopulationCalibrationRanksAgainstItsFrameAndReadsCaOffTheCurve()
    {
        var members = Population();
        var population = PositionPopulation.Build("ST", members, members);

        Assert.False(population.IsFallback);
        Assert.Equal(PopulationCurveSource.Competent, population.CurveSource);
        Assert.True(population.HasAbilityCurve);
        // 150 values lie below 150 and 153 at or below it, of 300.
        Assert.Equal(50.5, population.AbilityPercentile(150));
        Assert.Equal(0, population.AbilityPercentile(0));
        Assert.Equal(100, population.AbilityPercentile(500));
        Assert.InRange(population.EffectiveCurrentAbility(150)!.Value, 147, 153);
        Assert.InRange(population.Efficiency(150, 150)!.Value, 40, 60);
        Assert.Equal(100, population.Efficiency(190, 150));
        Assert.Equal(0, population.Efficiency(110, 150));
        // The top of the curve extends no further than the highest CA behind it.
        Assert.Equal(199, population.EffectiveCurrentAbility(400));

        // Too few members: the frame is everyone scored. A big enough natural cohort carries the curve.
        var few = PositionPopulation.Build("ST", members.Take(150).ToList(), members);
        Assert.True(few.IsFallback);
        Assert.Equal(300, few.Count);
        Assert.Equal(PopulationCurveSource.Everyone, few.CurveSource);
        Assert.Equal(PopulationCurveSource.Natural, PositionPopulation.Build("ST", members, members, members).CurveSource);
        // Fewer than two bins of twenty: no curve, no efficiency, but still a percentile.
        var thin = Population(150, 155);
        var flat = PositionPopulation.Build("GK", thin, thin);
        Assert.False(flat.HasAbilityCurve);
        Assert.Null(flat.Efficiency(150, 150));
        Assert.Equal(50, flat.AbilityPercentile(152.5));
    }

    [Fact]
    public void TheExemptionGateSettlesNationalityThenTheTreatmentListsOnTheDate()
    {
        const int club = 765, spain = 796, brazil = 1649, portugal = 797;
        var date = new DateOnly(2026, 9, 1);
        var treatments = new NationTreatmentIndex(
            [new NationForeignRule(club, NationTreatmentList.Nnfr, 0, brazil, null, null, null, null, null, new DateOnly(2025, 1, 1))],
            [new NationAgreementMembership(club, 1, null, null), new NationAgreementMembership(spain, 1, null, null)],
            []);
        PermitExemptionVerdict Gate(int? nation, IReadOnlyList<int>? second = null, IReadOnlyList<int>? settled = null, DateOnly? on = null) =>
            WorkPermitExemptionGate.Evaluate(new PermitPlayer(nation, second ?? [], settled ?? []), club, on ?? date, treatments);

        Assert.Equal(PermitExemption.Exempt, Gate(club).Status);
        Assert.Equal((PermitExemption.Exempt, club), (Gate(brazil, second: [club]).Status, Gate(brazil, second: [club]).ThroughNationId));
        Assert.Equal("has settled status there", Gate(brazil, settled: [club]).Reason);
        var agreement = Gate(portugal, second: [spain]);
        Assert.Equal((PermitExemption.Exempt, spain), (agreement.Status, agreement.ThroughNationId));
        Assert.Equal("both nations are in agreement 1 on this date", agreement.Reason);
        // The non-foreign list's rule has run out by the game date, so Brazil is foreign again.
        Assert.Equal(PermitExemption.Exempt, Gate(brazil, on: new DateOnly(2024, 6, 1)).Status);
        Assert.Equal(PermitExemption.NotExempt, Gate(brazil).Status);
        Assert.Equal(PermitExemption.Unknown, Gate(null).Status);
        Assert.Equal(PermitExemption.Unknown,
            WorkPermitExemptionGate.Evaluate(new PermitPlayer(brazil, [], []), club, null, treatments).Status);
        Assert.Equal(PermitExemption.Unknown,
            WorkPermitExemptionGate.Evaluate(new PermitPlayer(brazil, [], []), club, date, NationTreatmentIndex.Empty).Status);
    }

    private static readonly DateOnly GameDate = new(2026, 9, 1);

    /// <summary>A 27-year-old with every record the save can hold: no points from any of them.</summary>
    private static PermitEstimateInputs Known(int age = 27) => new(
        Age: age, Caps: 0, NationName: "Brazil", NationRank: 5, LeagueName: "Primera", CurrentLeagueBand: 2,
        RecentLeagues: [], LeagueHistoryKnown: true, GameDate: GameDate,
        Club: new ClubPoints(0, 0, null, "Madrid CF", true, 2), National: new NationalRecord([], 40));

    private static NationalRecord Internationals(int played, int of) => new(
        Enumerable.Range(0, of).Select(i => new InternationalMatch(2026, 3 + i % 5, i < played, false, 1)).ToList(), 40);

    [Fact]
    public void ThePermitEstimateGradesPointsBySureness()
    {
        Assert.Equal(WorkPermitEstimate.Unknown, WorkPermitEstimate.Evaluate(Known() with { Age = null }).Verdict);
        Assert.Equal(WorkPermitEstimate.WontGet, WorkPermitEstimate.Evaluate(Known(17)).Verdict);
        var inScheme = WorkPermitEstimate.Evaluate(Known() with { AtClubUnderSameScheme = true, ClubNationName = "Scotland" });
        Assert.Equal((WorkPermitEstimate.WillGet, true), (inScheme.Verdict, inScheme.Reason.Contains("Scotland")));
        Assert.Equal(WorkPermitEstimate.WillGet, WorkPermitEstimate.Evaluate(Known() with { LivedInScheme = true, SpeaksEnglish = true }).Verdict);

        // 8 of 10 competitive matches for a top-ten nation (12), 90 % of a season in band 1 (7),
        // and his club's league finish (4): clear of the mark on a full record.
        var star = Known() with
        {
            National = Internationals(8, 10),
            RecentLeagues = [new LeagueSpell(1, 1, 0.9, "Premier", 2025)],
            Club = new ClubPoints(4, 0, null, "Madrid CF", true, 1),
        };
        var (verdict, reason) = WorkPermitEstimate.Evaluate(star);
        Assert.Equal(WorkPermitEstimate.WillGet, verdict);
        Assert.StartsWith("23 points against 10 to pass: internationals 12 (8 of 10 competitive matches", reason);
        // The same record at 19 is less sure; friendlies and matches over a year old do not count.
        Assert.Equal(WorkPermitEstimate.Likely, WorkPermitEstimate.Evaluate(star with { Age = 19 }).Verdict);
        var stale = star with
        {
            National = new NationalRecord([new(2026, 5, true, true, 0), new(2024, 5, true, false, 1)], 40),
        };
        Assert.Equal("11 points", WorkPermitEstimate.Evaluate(stale).Reason[..9]);
        Assert.Equal(WorkPermitEstimate.Likely, WorkPermitEstimate.Evaluate(stale).Verdict);

        // Nothing earned: a sure no on a full record, a long shot where the league history is
        // not known and his current league stands in for it.
        Assert.Equal(WorkPermitEstimate.WontGet, WorkPermitEstimate.Evaluate(Known()).Verdict);
        var unknownHistory = WorkPermitEstimate.Evaluate(Known() with { LeagueHistoryKnown = false });
        Assert.Equal((WorkPermitEstimate.LongShot, "6 points"), (unknownHistory.Verdict, unknownHistory.Reason[..8]));
        // A spell under the minimum share counts for nothing.
        Assert.StartsWith("0 points", WorkPermitEstimate.Evaluate(Known() with { RecentLeagues = [new LeagueSpell(1, 1, 0.04, "Premier", 2025)] }).Reason);
        // A move into his nation within the last weeks leaves a fail unsure.
        Assert.Equal(WorkPermitEstimate.LongShot,
            WorkPermitEstimate.Evaluate(Known() with { MovedToNation = GameDate.AddDays(-30) }).Verdict);
    }
}
