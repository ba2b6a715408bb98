/*
 * Runs each derived pass against a throwaway career database built by TestCareer and reads its
 * results back with SQL. Each test seeds players and any extra save rows, then runs one pass or
 * the whole chain through DerivedPasses.RunAsync, giving only the file path. Each test then checks
 * the pass's summary result and the columns it wrote into players, the filter table or the meta.
 * Every TestCareer helper opens and closes its own connection, so no connection is held open when
 * a pass opens the file. A new database per test keeps one pass's output out of another's inputs.
 */
using FMPlayerDb;
using FMScoring;
using IxreVia.Contracts;

namespace FMScoringTests;

/// <summary>
/// The derived passes the app starts after each database build, one job per test, over a small
/// career built in the test.
/// </summary>
public class DerivedPassesTests
{
    [Fact]
    public async Task TheChainScoresCalibratesAndPricesEveryPlayer()
    {
        // The using disposes the career at the end of the test, which deletes the database file
        // and its write-ahead log.
        using var career = new TestCareer();
        // Four players at three clubs. Ours is the managed club in the meta, which the
        // join-likelihood summary names as "Ours FC".
        career.Player(1, "Keeper", 120, 140, "GK", TestCareer.Ours, TestCareer.England);
        career.Player(2, "Stopper", 130, 150, "D (C)", TestCareer.Ours, TestCareer.England, attributes: 14);
        career.Player(3, "Runner", 110, 160, "M (C)", TestCareer.Rivals, TestCareer.England, age: 19);
        // The striker has every attribute at 16 against the default 12. TestCareer gives him
        // familiarity 20 only at PosStriker, the column for his first listed position.
        career.Player(4, "Goals", 150, 160, "ST (C)", TestCareer.Madrid, TestCareer.Brazil, attributes: 16);

        // The chain takes only the path and opens the database itself, reporting each pass as a
        // text summary.
        var result = await DerivedPasses.RunAsync(career.Path);

        Assert.StartsWith("scored 4", result.Scored);
        // The chain reports no projection here, and the remaining passes still run and report
        // their counts.
        Assert.Equal("no projection", result.Projected);
        Assert.StartsWith("calibrated 4", result.Calibrated);
        Assert.StartsWith("priced 4", result.Price);
        Assert.Contains("against Ours FC", result.JoinLikelihood);
        // The striker is scored best where he is natural, his match-engine scores are calibrated
        // against the population, and the filter table is rebuilt from the new columns.
        Assert.Equal("ST", career.Read<string>("SELECT BestPositionKey FROM players WHERE UniqueId = 4"));
        // He has familiarity only at striker, so his striker score must beat his centre-back score
        // even though every attribute is the same.
        Assert.True(career.Read<long>("SELECT ScoreST FROM players WHERE UniqueId = 4")
                    > career.Read<long>("SELECT ScoreCB FROM players WHERE UniqueId = 4"));
        Assert.Equal("ST", career.Read<string>("SELECT MeBestFamiliarPositionKey FROM players WHERE UniqueId = 4"));
        Assert.NotNull(career.Read<double?>("SELECT MePctST FROM players WHERE UniqueId = 4"));
        Assert.True(career.Read<long>("SELECT TacticAutumn45 FROM players WHERE UniqueId = 4") > 0);
        // The filter table holds one row per player, four here, after the new columns are written.
        Assert.Equal(4, career.Read<long>($"SELECT COUNT(*) FROM {PlayerDbSchema.FilterTable}"));
    }

    [Fact]
    public async Task LikelyPriceTakesTheSurestFigureEachPlayerHas()
    {
        using var career = new TestCareer();
        // All five are the same midfielder at CA 130, so only the extra column in more sets them
        // apart.
        career.Player(1, "Modelled", 130, 150, "M (C)", TestCareer.Rivals, TestCareer.England);
        career.Player(2, "Clause", 130, 150, "M (C)", TestCareer.Rivals, TestCareer.England, more: new() { ["MinimumFeeReleaseClauseGbp"] = 12_000_000 });
        career.Player(3, "Valued", 130, 150, "M (C)", TestCareer.Rivals, TestCareer.England, more: new() { ["SaveTransferValueGbp"] = 7_500_000 });
        // Club 0 with ClubSource "Save" makes him a player without a club.
        career.Player(4, "Free", 130, 150, "M (C)", 0, TestCareer.England, more: new() { ["ClubSource"] = "Save" });
        // Age 36 and the IsRetiring flag set.
        career.Player(5, "Leaving", 130, 150, "M (C)", TestCareer.Rivals, TestCareer.England, age: 36, more: new() { ["IsRetiring"] = 1 });

        var result = await new LikelyPricePass().RunAsync(career.Path);

        // The three counts cover all five players: one figure from the save and four estimated,
        // none unknown.
        Assert.Equal((1, 4, 0), (result.FromSave, result.Estimated, result.Unknown));
        // With no clause, save value, free status or retirement, the player is priced by the
        // model, and the price must be above zero.
        Assert.Equal("Model", career.Read<string>("SELECT AskingPriceBasis FROM players WHERE UniqueId = 1"));
        Assert.True(career.Read<long>("SELECT AskingPriceGbp FROM players WHERE UniqueId = 1") > 0);
        // The release clause is written as the price unchanged, 12,000,000, not a model figure.
        Assert.Equal(12_000_000, career.Read<long>("SELECT AskingPriceGbp FROM players WHERE UniqueId = 2"));
        Assert.Equal("ReleaseClause", career.Read<string>("SELECT AskingPriceBasis FROM players WHERE UniqueId = 2"));
        // The save's transfer value is written unchanged as well.
        Assert.Equal(7_500_000, career.Read<long>("SELECT AskingPriceGbp FROM players WHERE UniqueId = 3"));
        Assert.Equal("FreeAgent", career.Read<string>("SELECT AskingPriceBasis FROM players WHERE UniqueId = 4"));
        Assert.Equal("Retiring", career.Read<string>("SELECT AskingPriceBasis FROM players WHERE UniqueId = 5"));
    }

    [Fact]
    public async Task JoinLikelihoodReadsTheScoutReportRulesOutAndEstimatesTheRest()
    {
        using var career = new TestCareer();
        career.Player(1, "Ours A", 140, 150, "M (C)", TestCareer.Ours, TestCareer.England);
        career.Player(2, "Ours B", 120, 150, "D (C)", TestCareer.Ours, TestCareer.England);
        career.Player(3, "Scouted", 130, 150, "M (C)", TestCareer.Rivals, TestCareer.England);
        career.Player(4, "Leaving", 130, 150, "M (C)", TestCareer.Rivals, TestCareer.England, age: 36, more: new() { ["IsRetiring"] = 1 });
        career.Player(5, "Unscouted", 110, 130, "ST (C)", TestCareer.Rivals, TestCareer.England);
        // Team code 77 is linked to Ours, so the interest row below counts as the managed club's
        // scout report on player 3.
        career.Insert("save_team_codes", new() { ["TeamCode"] = 77, ["ClubId"] = TestCareer.Ours });
        career.Insert("save_interest", new() { ["TeamCode"] = 77, ["UniqueId"] = 3, ["Interest"] = 12_000, ["ReportDate"] = "2026-08-20" });
        // The save gives no reputation for the managed club: the squad stands in for it.
        using (var connection = career.Open())
            DuckBuild.WriteMeta(connection, new Dictionary<string, string> { ["SaveManagedClubReputation"] = "" });

        var result = await new JoinLikelihoodPass().RunAsync(career.Path);

        // The scored and gated players together make up all five. Player 3 is read from the save
        // report and player 4 is gated out.
        Assert.Equal((5L, 1L, 1L), (result.Scored + result.Gated, result.FromSave, result.Gated));
        Assert.Equal("Definitely interested", career.Read<string>("SELECT JoinLikelihoodBand FROM players WHERE UniqueId = 3"));
        Assert.Equal("FM", career.Read<string>("SELECT JoinLikelihoodBasis FROM players WHERE UniqueId = 3"));
        // The retirement gate rules the player out with high confidence, whatever the estimate
        // would have said.
        Assert.Equal("Ruled out", career.Read<string>("SELECT JoinLikelihoodBand FROM players WHERE UniqueId = 4"));
        Assert.Equal("Retiring", career.Read<string>("SELECT JoinLikelihoodGate FROM players WHERE UniqueId = 4"));
        Assert.Equal("High", career.Read<string>("SELECT JoinLikelihoodConfidence FROM players WHERE UniqueId = 4"));
        // Player 5 has no report and no gate, so he gets an estimate.
        Assert.Equal("Estimate", career.Read<string>("SELECT JoinLikelihoodBasis FROM players WHERE UniqueId = 5"));
        using var read = career.Open();
        var meta = DuckBuild.ReadMeta(read);
        Assert.Equal("1", meta["JoinLikelihoodClubReputationEstimated"]);
        // Ours' two players have reputation CA × 40, which is 5600 and 4800. With the save's
        // figure blank, the meta records their mean, 10400 / 2 = 5200, and flags it as estimated.
        Assert.Equal(((140 + 120) * 40 / 2).ToString(), meta["JoinLikelihoodClubReputation"]);
    }

    [Fact]
    public async Task SquadFitRanksEveryPlayerAndExplainsTheSameVerdict()
    {
        using var career = new TestCareer();
        // The managed club's first team, under team code 77, with the seven members inserted
        // below.
        career.Insert("save_squads", new()
        {
            ["Id"] = 1, ["CareerId"] = 1, ["ManagerName"] = "Test Manager", ["ManagedClubId"] = TestCareer.Ours,
            ["ManagedClubName"] = "Ours FC", ["ManagedClubShortName"] = "Ours", ["TeamCode"] = 77, ["BucketKey"] = "FirstTeam",
            ["DisplayName"] = "First Team", ["PlayerCount"] = 7,
        });
        for (var uid = 1; uid <= 7; uid++)
        {
            // Member 1 is the keeper and the rest are central midfielders. CA runs from 115 to
            // 145, age from 21 to 27 and attributes from 9 to 15, so Member 7, at CA 145 and
            // reputation 5800, is the strongest and best known.
            career.Player(uid, $"Member {uid}", 110 + uid * 5, 160, uid == 1 ? "GK" : "M (C)", TestCareer.Ours, TestCareer.England,
                age: 20 + uid, attributes: 8 + uid);
            career.Insert("save_squad_players", new() { ["SquadId"] = 1, ["UniqueId"] = uid, ["TeamCode"] = 77, ["BucketKey"] = "FirstTeam" });
        }
        career.Player(8, "Target", 130, 150, "ST (C)", TestCareer.Rivals, TestCareer.England, attributes: 13);
        // The target counts the squad's best-known member as a friend.
        career.Insert("save_person_relationship", new() { ["UniqueId"] = 8, ["Position"] = 0, ["Kind"] = 3, ["Type"] = 1, ["TargetUid"] = 7, ["Level"] = 80 });

        // The pass writes the stored verdicts. Explain then rebuilds the breakdown for player 8
        // from the same database, so the two can be compared.
        var result = await new SquadFitPass().RunAsync(career.Path);
        var breakdown = SquadFitPass.Explain(career.Path, 8);

        Assert.Null(result.Skipped);
        // Eight players scored: the seven members and the target.
        Assert.Equal(8, result.Scored);
        Assert.NotNull(breakdown);
        // The target plays for Rivals, not the managed club.
        Assert.False(breakdown.Explanation.AtClub);
        Assert.Equal("Target", career.Read<string>("SELECT SquadFitRole FROM players WHERE UniqueId = 8"));
        // The stored text is the wording of the explained verdict's label, and the stored score is
        // its value, so the explanation and the column agree.
        Assert.Equal(SquadFitWording.Wording(breakdown.Explanation.Verdict.Label),
            career.Read<string>("SELECT SquadFit FROM players WHERE UniqueId = 8"));
        Assert.Equal(breakdown.Explanation.Verdict.Value, career.Read<long>("SELECT SquadFitScore FROM players WHERE UniqueId = 8"));
        var text = SquadFitWording.Describe(breakdown);
        Assert.StartsWith("Target would", text.Headline);
        // The relationship row to UniqueId 7 comes back as a reason naming Member 7 as a friend.
        Assert.Contains(text.Reasons, reason => reason.Text.StartsWith("Friends with Member 7", StringComparison.Ordinal));
        // A squad member gets the Member role, not Target.
        Assert.Equal("Member", career.Read<string>("SELECT SquadFitRole FROM players WHERE UniqueId = 3"));
    }

    [Fact]
    public void SquadFitExplainsNothingWhenTheClubHasNoFirstTeam()
    {
        using var career = new TestCareer();
        career.Player(1, "Target", 130, 150, "ST (C)", TestCareer.Rivals, TestCareer.England);

        // With no save_squads rows, Explain returns null instead of a breakdown.
        Assert.Null(SquadFitPass.Explain(career.Path, 1));
    }

    [Fact]
    public async Task StaffInterestScoresAClubWhoseBackroomHasAnUnknownNationality()
    {
        using var career = new TestCareer();
        career.Player(1, "Ours A", 120, 140, "M (C)", TestCareer.Ours, TestCareer.England);
        using (var connection = career.Open())
            DuckSchema.EnsureTable(connection, "staff");
        // Our coach's row gives no NationId, which is the unknown nationality the pass must still
        // score.
        career.Insert("staff", new() { ["StaffId"] = 5, ["Name"] = "Our Coach", ["ClubId"] = TestCareer.Ours, ["JobCode"] = 2, ["CurrentAbility"] = 120 });
        career.Insert("staff", new() { ["StaffId"] = 6, ["Name"] = "Their Coach", ["ClubId"] = TestCareer.Rivals, ["JobCode"] = 2, ["NationId"] = TestCareer.England, ["CurrentAbility"] = 110 });

        var result = await new StaffInterestPass().RunAsync(career.Path);

        Assert.Null(result.Skipped);
        // Both coaches are counted, including the one with no nationality.
        Assert.Equal(2, result.Staff);
    }

    [Fact]
    public async Task StaffInterestGivesTheSetPieceCoachJobTheManagersSetPieceCoachingBonus()
    {
        using var career = new TestCareer();
        career.Player(1, "Ours A", 120, 140, "M (C)", TestCareer.Ours, TestCareer.England);
        using (var connection = career.Open())
            DuckSchema.EnsureTable(connection, "staff");
        // The human manager coaches set pieces at 20 and fitness at 1.
        career.Insert("staff", new() { ["StaffId"] = 4294967294L, ["Name"] = "Us", ["ClubId"] = TestCareer.Ours, ["JobCode"] = 16, ["CoachingSetPieces"] = 20, ["CoachingFitness"] = 1 });
        // A free agent who wants fitness and set-piece work alike (preference 20 for both), and is
        // as good at each, with a physio's job (preference 0) as the one he would do now.
        var prefs = new byte[15];
        // The two preference slots set to 20 are the fitness and set-piece jobs, as described
        // above. All other slots stay at 0.
        prefs[6] = prefs[14] = 20;
        career.Insert("staff", new()
        {
            ["StaffId"] = 7, ["Name"] = "Free Coach", ["CurrentAbility"] = 120, ["JobPreferences"] = Convert.ToHexString(prefs),
            ["PreferredJobCode"] = 12, ["CoachingSetPieces"] = 15, ["CoachingFitness"] = 15,
        });

        // Preference and coaching skill are equal for the two roles, so any gap between their
        // scores comes from the manager's bonus.
        await new StaffInterestPass().RunAsync(career.Path);

        // Only the set-piece job earns the manager's coaching bonus: (50 * 20 - 500) / 5 * 20.
        Assert.Equal(career.Read<int>("SELECT Score FROM staff_interest WHERE StaffId = 7 AND RoleKey = 'FitnessCoach'") + 2000,
            career.Read<int>("SELECT Score FROM staff_interest WHERE StaffId = 7 AND RoleKey = 'SetPieceCoach'"));
    }

    [Fact]
    public async Task EligibilityGivesEachPlayerAPermitAndARegistrationVerdict()
    {
        using var career = new TestCareer();
        // The club's nation runs the points scheme for new signings.
        career.Insert("permit_rule_blocks", new() { ["Scope"] = "nation", ["ScopeId"] = TestCareer.England, ["State"] = "configured" });
        // The points-scheme rule for England's non-staff signings, which the comment above
        // describes.
        career.Insert("permit_rules", new()
        {
            ["Scope"] = "nation", ["ScopeId"] = TestCareer.England, ["RuleTag"] = "wopm", ["SchemeId"] = 21, ["IsStaffRule"] = 0,
        });
        // The treatment lists hold one agreement, which neither England nor Brazil is in.
        career.Insert("nation_agreement", new() { ["NationId"] = TestCareer.Spain, ["AgreementId"] = 0 });
        // English at an English club, so he is exempt by nationality alone.
        career.Player(1, "Local", 120, 140, "M (C)", TestCareer.Rivals, TestCareer.England);
        career.Player(2, "Dual", 120, 140, "M (C)", TestCareer.Madrid, TestCareer.Brazil);
        // Brazilian, with England as a second nation, so he should be exempt through that second
        // nation.
        career.Insert("player_second_nation", new() { ["UniqueId"] = 2, ["NationId"] = TestCareer.England });
        // At 16 he gets a firm no whatever his record.
        career.Player(3, "Youngster", 90, 170, "ST (C)", TestCareer.Madrid, TestCareer.Brazil, age: 16);
        // 30 caps, but no club or international match rows, which leaves the estimate short.
        career.Player(4, "Abroad", 150, 160, "ST (C)", TestCareer.Madrid, TestCareer.Brazil, age: 27, more: new() { ["InternationalCaps"] = 30 });

        // Work-permit verdicts are written only when IncludeWorkPermits is set.
        var result = await new EligibilityPass { IncludeWorkPermits = true }.RunAsync(career.Path);

        // Players 1 and 2 are exempt and players 3 and 4 are restricted. No player is unknown,
        // because every nationality resolves.
        Assert.Equal((4L, 2L, 2L, 0L), (result.Players, result.Exempt, result.Restricted, result.Unknown));
        // The permit nation is the managed club's nation, England.
        Assert.Equal("England", result.NationName);
        Assert.Equal("Not needed", career.Read<string>("SELECT WorkPermitStatus FROM players WHERE UniqueId = 1"));
        Assert.Equal("Not needed", career.Read<string>("SELECT WorkPermitStatus FROM players WHERE UniqueId = 2"));
        Assert.Equal(WorkPermitEstimate.WontGet, career.Read<string>("SELECT WorkPermitStatus FROM players WHERE UniqueId = 3"));
        // Caps before the save's own log and a season in a band-2 league, with no club or
        // international record from the save: short of the pass mark on incomplete inputs.
        Assert.Equal(WorkPermitEstimate.LongShot, career.Read<string>("SELECT WorkPermitStatus FROM players WHERE UniqueId = 4"));
        Assert.StartsWith("9 points against 10", career.Read<string>("SELECT WorkPermitReason FROM players WHERE UniqueId = 4"));
        Assert.Equal("England", career.Read<string>("SELECT WorkPermitNation FROM players WHERE UniqueId = 4"));
        // No squad rules in this database: the registration verdict is unknown, and says why.
        Assert.Equal("Unknown", career.Read<string>("SELECT RegistrationStatus FROM players WHERE UniqueId = 4"));
        Assert.Contains("no squad-registration rules", career.Read<string>("SELECT RegistrationReason FROM players WHERE UniqueId = 4"));
    }
}
