/*
 * Checks the intake editor's helpers for changing a youth intake candidate: re-rolling from a pool
 * with a seed, renaming through a name census, building a legend from a catalog, coaching, writing
 * position ratings and parsing options. Candidate and Block describe a fixed striker with one
 * attribute he lacks. Census and Builds implement the name and build interfaces with fixed answers
 * and record what they were asked. That lets the tests check both the editor's result and the
 * request it made.
 */
using System.Text;
using FMTools.Builder;
using FMTools.Player;
using FMTools.Projection;
using IxreVia.Application.Intake;
using IxreVia.Contracts.Errors;
using IxreVia.Contracts.Intake;

namespace Program.Tests.Application;

public class IntakeEditorTests
{
    // Fifteen ratings: GK, sweeper, DL, DC, DR, DM, ML, MC, MR, AML, AMC, AMR, ST, WBL, WBR.
    private static readonly int[] StrikerRatings = [1, 0, 1, 5, 1, 5, 8, 10, 8, 12, 15, 12, 20, 1, 1];

    /// <summary>A 54-attribute block in person-record order; Handling (11) is one he does not have.</summary>
    private static int[] Block()
    {
        var block = Enumerable.Repeat(9, 54).ToArray();
        // A zero marks an attribute he does not have, and the reroll and coaching tests expect
        // zeros to stay zero.
        block[11] = 0;
        block[24] = 14;
        block[25] = 5;
        return block;
    }

    private static IntakeCandidateDto Candidate() => new(
        3, 2_100_000_001u, "Kit Prospect", 11, 12, 765, "Testland", 2010, 40, 60, 140,
        Block(), StrikerRatings, [10, 10, 10, 10, 10, 10, 10, 10], 175, null, "ST", false, []);

    [Fact]
    public void RerollRollsASavedEditAgainFromTheIntakePool()
    {
        var edit = IntakeEditor.Baseline(Candidate());
        (int, int)[] pool = [(90, 150), (95, 160)];

        // The fixed seed makes the roll repeatable, which the second call below relies on.
        var rerolled = IntakeEditor.Reroll(edit, StrikerRatings, pool, seed: 7);

        // The baseline is not changed: the reroll returns a new edit carrying one "Re-roll"
        // choice.
        Assert.Empty(edit.Choices);
        Assert.Equal("Re-roll", Assert.Single(rerolled.Choices).Kind);
        Assert.Equal("Kit Prospect", rerolled.Name);
        // Drawn from the pool's spread: potential within six of its maxima, current at about 0.6 of it.
        Assert.InRange(rerolled.PotentialAbility, 144, 166);
        // With the pool's maxima of 150 and 160, potential lies in 150 − 6 to 160 + 6; 0.6 of
        // 144–166 is about 86–100, which the range widens to 80–105.
        Assert.InRange(rerolled.CurrentAbility, 80, 105);
        Assert.Equal(8, rerolled.Personality.Count);
        Assert.All(rerolled.Personality, value => Assert.InRange(value, 1, 20));
        // An attribute he does not have stays unset whatever the roll wrote.
        Assert.Equal(0, rerolled.Attributes[11]);
        Assert.NotEqual(edit.Attributes, rerolled.Attributes);

        var again = IntakeEditor.Reroll(edit, StrikerRatings, pool, seed: 7);
        // The same seed and inputs must give the same attributes, personality and potential.
        Assert.Equal(rerolled.Attributes, again.Attributes);
        Assert.Equal(rerolled.Personality, again.Personality);
        Assert.Equal(rerolled.PotentialAbility, again.PotentialAbility);
    }

    [Fact]
    public void RenameTakesAGivenNameTheCensusHoldsOrDrawsOneForANewNation()
    {
        var census = new Census();
        var details = new List<string>();

        // The names are found through the census, which trims them, and the result carries the
        // trimmed full name and ids 101 and 201.
        var given = IntakeEditor.Rename(census, 765, 0, false, " Ada ", "Stone", 1, details);
        Assert.Equal(new IntakeRename("Ada Stone", 101, 201), given);
        Assert.Equal("Renamed: Ada Stone", details[^1]);

        // With no names given and nation 42, the editor draws from the census for that nation
        // instead.
        var drawn = IntakeEditor.Rename(census, 765, 42, false, null, null, 1, details);
        Assert.Equal(new IntakeRename("Bo Reed", 102, 202), drawn);
        Assert.Equal(42, census.DrawnFor);

        // The census cannot find these names, so the result is null and the reason goes to
        // details.
        Assert.Null(IntakeEditor.Rename(census, 765, 765, false, "Cy", "Unknown", 1, details));
        Assert.Contains("cannot be written", details[^1]);
        // Nation 43 is not one the census knows enough names for.
        Assert.Null(IntakeEditor.Rename(census, 765, 43, false, null, null, 1, details));
        Assert.Contains("too few names", details[^1]);
        Assert.Null(IntakeEditor.Rename(null, 765, 42, false, null, null, 1, details));
        Assert.Contains("no name census", details[^1]);

        var before = details.Count;
        // When the boolean is true, the editor returns null and adds no detail line.
        Assert.Null(IntakeEditor.Rename(census, 765, 42, true, "Ada", "Stone", 1, details));
        Assert.Equal(before, details.Count);
        // No rename is wanted when the two nation numbers match and only a first name is given;
        // one is wanted when they differ, even with no names.
        Assert.False(IntakeEditor.WantsRename(765, 765, false, "Ada", null));
        Assert.True(IntakeEditor.WantsRename(765, 42, false, null, null));
    }

    [Fact]
    public async Task ALegendFromTheCatalogIsBuiltAsAFifteenYearOld()
    {
        var catalog = new LegendTemplateCatalog(() => Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(CatalogJson))));
        // Surrounding spaces and letter case do not stop the lookup from finding "Test Legend".
        var template = catalog.Find("  test LEGEND ");
        Assert.NotNull(template);
        Assert.Null(catalog.Find("Nobody"));
        Assert.NotNull(LegendLook.Parse(template.Face!.Ethnicity, template.Face.SkinTone, template.Face.HairColour,
            template.Face.HairLength, template.Face.EyeColour));

        var builds = new Builds();
        var maturity = IntakeEditor.ParseMaturity("very early", null);
        // The block supplies his current attributes, with Handling at 0, and 99 and 5 are the
        // nation and seed.
        var build = await IntakeEditor.BuildLegendAsync(template, maturity, Block(), nationId: 99, seed: 5, builds);

        var request = builds.Legend!;
        Assert.Equal("Striker", request.Position.GetType().Name);
        // The legend attributes come from the catalog's 19 for Finishing, while Crossing keeps the
        // block's 9.
        Assert.Equal(19, request.LegendAttributes[AttributeType.Finishing]);
        Assert.False(request.CurrentAttributes!.ContainsKey(AttributeType.Handling));
        Assert.Equal(9, request.CurrentAttributes[AttributeType.Crossing]);
        Assert.Equal(18, request.Professionalism);
        // The catalog's Ambition of 0 reaches the request as null, not as a value.
        Assert.Null(request.Ambition);
        Assert.Equal(LegendMaturity.VeryEarly, request.Maturity);

        // His own feet replace the builder's, and determination is floored.
        Assert.Equal(20, build.Attributes["LeftFoot"]);
        Assert.Equal(12, build.Attributes["RightFoot"]);
        // Builds returned 9 for determination, but the result holds the roller's floor.
        Assert.Equal(NewgenRoller.FreeAttributeFloor, build.Attributes["Determination"]);
        Assert.Equal(20, build.Positions["ST"]);
        Assert.Equal(15, build.Positions["AMC"]);
        // The order is Adaptability, Ambition, Loyalty, Pressure, Professionalism, Sportsmanship,
        // Temperament, Controversy; Ambition's 0 appears as 1.
        Assert.Equal(new[] { 12, 1, 14, 15, 18, 11, 13, 6 }, build.Personality);
        // The identity carries 183, 5 and 99, which came in as the template's height, the seed and
        // the nation.
        Assert.Equal(new PlayerIdentity(183, 5UL, 99), build.Identity);
        Assert.Contains("Nationality: Testland", build.Details);
        Assert.Equal("Test Legend", IntakeEditor.LegendChoice(build).Legend);
    }

    [Fact]
    public void CoachingRaisesEveryAttributeHeHasAndPaysForItUpToHisPotential()
    {
        int[] attributes = [0, 10, 19, 20];

        // Coaching takes each held attribute up by one, capped at 20, and then scales ability
        // within his potential.
        var coached = IntakeEditor.Coach(attributes, 100, 102);

        // 100 × 51 / 49 is 104, held to his potential of 102.
        Assert.Equal(new[] { 0, 11, 20, 20 }, coached.Attributes);
        Assert.Equal(2, coached.Raised);
        Assert.Equal(102, coached.CurrentAbility);
        // A potential of 0 puts no cap on ability, so it stays at 104, while an ability of 0
        // scales to 0.
        Assert.Equal(104, IntakeEditor.Coach(attributes, 100, 0).CurrentAbility);
        Assert.Equal(0, IntakeEditor.Coach(attributes, 0, 150).CurrentAbility);
    }

    [Fact]
    public void CoachingAPlayerAlreadyAbovePotentialLeavesHisAbility()
    {
        // His ability of 150 is above his potential of 140, and it is left as it is, not lowered
        // to 140.
        Assert.Equal(150, IntakeEditor.Coach([10, 12], 150, 140).CurrentAbility);
    }

    [Fact]
    public void ARerollNeedsARatedRecordAndASpreadOfZeroToThree()
    {
        // A spread of 3.5 is out of range; all-zero ratings give no rated position, which is a
        // conflict.
        Assert.Throws<ValidationException>(() =>
            IntakeEditor.Reroll(StrikerRatings, Block(), 60, 140, [], seed: 1, spread: 3.5));
        Assert.Throws<ConflictException>(() =>
            IntakeEditor.Reroll(new int[15], Block(), 60, 140, [], seed: 1));
    }

    [Fact]
    public void PositionWritesCoverTheSlotsOfTheChosenPosition()
    {
        var ratings = new int[15];
        ratings[2] = 15; // DL
        ratings[4] = 12; // DR

        // FullBack takes the better of DL (15) and DR (12).
        Assert.Equal("DL", IntakeEditor.TargetSlot("FullBack", ratings));
        Assert.Equal(15, IntakeEditor.Familiarity("FullBack", ratings));
        Assert.Null(IntakeEditor.PositionBlock(PositionWrite.Leave, "DL"));
        Assert.Equal(new Dictionary<string, int> { ["DL"] = 20 }, IntakeEditor.PositionBlock(PositionWrite.Add, "DL"));
        // Only covers 14 of the 15 slots: the chosen slot at 20 and the rest at 1, leaving out the
        // sweeper index, which the merge keeps.
        var only = IntakeEditor.PositionBlock(PositionWrite.Only, "DL")!;
        Assert.Equal(14, only.Count);
        Assert.Equal(1, only["GK"]);

        var merged = IntakeEditor.MergePositions(ratings, only);
        Assert.Equal(20, merged[2]);
        Assert.Equal(1, merged[4]);
        Assert.Equal(ratings[1], merged[1]);

        Assert.Throws<ValidationException>(() => IntakeEditor.ParsePositionWrite("swap"));
        Assert.Throws<ValidationException>(() => IntakeEditor.ParseMaturity("sometime", null));
        // "auto" clears the default, while a missing value keeps it.
        Assert.Null(IntakeEditor.ParseMaturity("auto", LegendMaturity.Late).Value);
        Assert.Equal(LegendMaturity.Late, IntakeEditor.ParseMaturity(null, LegendMaturity.Late).Value);
    }

    private const string CatalogJson =
        """
        {
          "legends": [
            {
              "name": "Test Legend",
              "player": {
                "Name": "Test Legend", "PositionSummary": "ST", "BestPositionKey": "ST",
                "CurrentAbility": 180, "PotentialAbility": 185, "Age": 27,
                "NationId": 42, "NationName": "Testland", "HeightCm": 183, "TraitMask": 5, "Traits": "Shoots with power",
                "IsGoalkeeper": 0, "LeftFoot": 20, "RightFoot": 12, "Finishing": 19, "Pace": 17, "Determination": 9,
                "PosStriker": 20, "PosAttackingMidfielderCentre": 15,
                "Adaptability": 12, "Ambition": 0, "Loyalty": 14, "Pressure": 15, "Professionalism": 18,
                "Sportsmanship": 11, "Temperament": 13, "Controversy": 6
              },
              "face": { "ethnicity": "WhiteNorthernEuropean", "skinTone": 4, "hairColour": "Brown", "hairLength": "Short", "eyeColour": "Green" }
            }
          ]
        }
        """;

    /// <summary>Two names of one nation: a given name is found by its words, a draw takes the next.</summary>
    private sealed class Census : INameCensus
    {
        /// <summary>
        /// Records the last nation passed to Draw, for the rename test.
        /// </summary>
        public int DrawnFor { get; private set; }

        public bool KnowsEnough(int nationId) => nationId is 42 or 765;

        public (uint FirstNameId, uint LastNameId, string FullName)? Draw(int nationId, Random rng)
        {
            DrawnFor = nationId;
            // The answer is fixed whatever the random source, so a draw always gives the same
            // name.
            return KnowsEnough(nationId) ? (102u, 202u, "Bo Reed") : null;
        }

        /// <summary>
        /// Both names are trimmed, and only one full name resolves.
        /// </summary>
        public (uint FirstNameId, uint LastNameId)? Find(int nationId, string firstName, string surname) =>
            firstName.Trim() == "Ada" && surname.Trim() == "Stone" ? (101u, 201u) : null;
    }

    /// <summary>The build service the app hands in, answering with the baseline it was given.</summary>
    private sealed class Builds : IPlayerBuildService
    {
        public LegendBuildRequest? Legend { get; private set; }

        public Task<PlayerBuildResult> BuildPlayerAsync(PlayerBuildRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<LegendBuildResult> BuildLegendAsync(LegendBuildRequest request, CancellationToken cancellationToken = default)
        {
            Legend = request;
            // Determination is forced to 9 so the test can see the editor raise it to its floor.
            var youth = new Dictionary<AttributeType, int>(request.CurrentAttributes!) { [AttributeType.Determination] = 9 };
            return Task.FromResult(new LegendBuildResult
            {
                YouthAttributes = youth,
                LegendAttributes = request.LegendAttributes,
                Rows = [],
                CurrentAbility = 70,
                PotentialAbility = request.LegendPotentialAbility,
                Maturity = request.Maturity ?? LegendMaturity.Normal,
                MaturityWasSuggested = request.Maturity is null,
                MaturityReason = "",
                AbilityAtSeventeen = 110,
                AbilityAtEighteen = 130,
                ProjectedAbility = 180,
                ProjectedLikeness = 0.9,
                SignatureRetention = 0.9,
                OrdinaryRetention = 0.9,
                Notes = [],
                Warnings = [],
            });
        }
    }
}
