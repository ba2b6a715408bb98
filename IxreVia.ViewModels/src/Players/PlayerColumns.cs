/*
 * Defines the player grid's column catalogue and the helpers that derive every other column list
 * from it. All is built once from Build's fixed identity, attribute and familiarity columns.
 * ForPosition adds per-position ability, role and skill columns, and ForScopes merges those across
 * search scopes, giving repeated scopes "#slot"-suffixed keys and putting skill columns last.
 * ProfileScoreColumns builds the pinned "Pin:"-keyed summary columns, which ProfileScoreKeyFor,
 * MoveProfileScoreKey and ProfileScoreLabel translate as the scope positions change. ForNonCheat
 * cuts any column list down to what the game itself shows and redraws effective CA and value rank
 * as stars, while SectionsOf, InPopupOrder and the filter helpers group columns and bound their
 * ranges.
 */
using System.Linq.Expressions;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// The columns the player search grid offers, in FM's own terms: attributes 0-20, percentiles 0-100, CA/PA, wage,
/// and for each position its effective CA, familiarity and role fit.
/// </summary>
public static class PlayerColumns {
    /// <summary>The identifier Effective CA now is always shown under. Anything that wants the figure again asks for this one rather than trusting a header that differs by position.</summary>
    public const string EffectiveCaNowKey = "Pos:EffCaNow";

    /// <summary>
    /// Key of the if-fully-familiar effective CA column. ForAddedSlot hides it by default on a
    /// repeated slot, ForNonCheat redraws it as "Stars (if fully familiar)", and ProfileScoreKeyFor
    /// maps it to the pinned "Now fam" family.
    /// </summary>
    public const string EffectiveCaKey = "Pos:EffCa";

    /// <summary>The identifier peak-now is always shown under - asked for by anything that wants the figure again, like <see cref="EffectiveCaNowKey"/>.</summary>
    public const string PeakEffectiveCaNowKey = "Pos:PeakEffCaNow";

    /// <summary>
    /// Key of the peak if-familiar effective CA column, the only one of ForPosition's four
    /// effective CA columns that starts hidden. ForAddedSlot leaves its visibility alone because it
    /// is already off, and ProfileScoreKeyFor maps it to the pinned "Peak fam" family.
    /// </summary>
    public const string PeakEffectiveCaKey = "Pos:PeakEffCa";

    /// <summary>The identifier the familiarity column is shown under.</summary>
    public const string FamiliarityKey = "Pos:Fam";

    /// <summary>
    /// Key of the vs CA column. Its CaDelta scale gives it a filter range of -200 to 200 in
    /// FilterBounds, wide enough for a player whose effective CA sits far above or below his CA.
    /// </summary>
    public const string VsCaKey = "Pos:VsCa";
    /// <summary>
    /// Key of the value rank column. ForNonCheat matches it after stripping any slot suffix and
    /// redraws it as a star rating from its 0-100 percentile.
    /// </summary>
    public const string ValueRankKey = "Pos:ValueRank";

    /// <summary>The identifier shown for <see cref="RoleFitColumn"/>.</summary>
    public const string RoleFitKey = "Pos:RoleFit";

    /// <summary>The identifier FM's own 1-200 role rating is shown under.</summary>
    public const string FmRoleRatingKey = "Pos:RoleRating";

    /// <summary>The prefix every pinned role rating column is keyed under - one key per role.</summary>
    public const string PinnedRoleRatingKeyPrefix = "Pin:Rating:";

    /// <summary>The prefix every standout-skill band column is filtered under - one key per skill.</summary>
    public const string SkillBandKeyPrefix = "Pos:Skill:";

    /// <summary>The explanation the injury proneness column carries.</summary>
    internal const string InjuryPronenessExplanation =
        "Hidden; high is bad. On FM27 it only matters at the top end: a first-choice player at 15-16 starts about 4% fewer of his club's matches (roughly two a season), at 17-20 about 7.5% fewer (roughly four). Below 15 it makes no measurable difference. Natural Fitness and Stamina do not predict how often a player is available.";

    /// <summary>
    /// Key of the averaged role fit that PairAverageColumns adds to a dual-position search, only
    /// when both roles are chosen.
    /// </summary>
    public const string PairRoleFitKey = "Pos:PairRoleFit";

    /// <summary>What dual-position mode is looking for: ability across both jobs, not either one flattered by the other.</summary>
    public const string PairEffectiveCaKey = "Pos:PairEffCa";

    /// <summary>The peak counterpart of <see cref="PairEffectiveCaKey"/>.</summary>
    public const string PeakPairEffectiveCaKey = "Pos:PeakPairEffCa";

    /// <summary>The pinned group name for the role fit columns - one sub-row per scope, in and out of possession side by side.</summary>
    public const string RoleFitGroupName = "Role Fit";

    /// <summary>The pinned group name for the FM role rating columns.</summary>
    public const string RoleRatingGroupName = "Role Rating";

    /// <summary>The subgroup name for the profile scores.</summary>
    public const string ProfileScoresSubgroup = "Profile scores";
    /// <summary>The subgroup name for the FM27 tactical fit columns.</summary>
    public const string TacticalFitSubgroup = "Tactical Fit (FM27)";

    /// <summary>
    /// The note every answer carries for an average role, so the column names give it away before the pointer finds the tooltip:
    /// there is no per-player role there to fit, and what the engine has left is the position's own best teammates.
    /// </summary>
    public const string AverageRoleNote = "average role - rank by Effective CA";

    /// <summary>Whether this release carries work permits.</summary>
    private static bool WorkPermitInScope => ReleaseFeatures.WorkPermits;

    /// <summary>
    /// Whether the column is the interest answer, whichever question it words. Every question
    /// shares the one visibility key, while <see cref="InterestColumn"/> tells each of them apart
    /// for the header and the tooltip.
    /// </summary>
    public static bool IsInterestColumn(PlayerColumn column) => column.VisibilityKey == "JoinLikelihoodBand";

    /// <summary>
    /// The interest column wording one question. The column keeps the same visibility key for
    /// every question - that is what an open filter and a saved list remember - so the question
    /// lives in the field behind the answer and is read through <see cref="JoinLikelihoodColumns.BandFor"/>.
    /// </summary>
    public static PlayerColumn InterestColumn(JoinInterestKind kind) {
        // Only the two alternative fields are passed through by name. Any other answer from
        // BandFor falls back to the transfer field, so the column's property is always one of
        // these three names.
        var field = JoinLikelihoodColumns.BandFor(kind) switch {
            "JoinLikelihoodLoanBand" => "JoinLikelihoodLoanBand",
            "JoinLikelihoodEitherBand" => "JoinLikelihoodEitherBand",
            _ => "JoinLikelihoodBand",
        };
        // The header is the only per-question part of the column. Name, group, width and
        // visibility key stay fixed, so a saved list or an open filter keeps matching whichever
        // question is asked.
        var header = JoinLikelihoodColumns.KindShort(kind);
        // Transfer is the default arm, so any kind other than Loan or Either gets the transfer
        // wording.
        var explanation = kind switch {
            JoinInterestKind.Loan =>
                "Loan only: whether he would talk to you about a loan, which FM asks separately from a transfer. A free agent is 'Ruled out', since there "
                + "is no club to loan him from, and so is a player who is already out on loan at another club, retiring or joining another club. Everyone "
                + "else gets our estimate: 'Definitely interested', 'Likely interested', 'Unlikely' or 'Not interested'. It weighs whether he is a star "
                + "or important player at his club (a loan offers less than that), how good a player he is, his age (17 and under, and every year past "
                + "18, refuse more), whether he joined in the last three months, whether his club is in the sixth tier or lower, and whether his club "
                + "has listed him for loan. It does not yet weigh how big your club is. It is fitted to FM's Loan only filter on five careers so far. On "
                + "a career it was not fitted to, it agreed for 58-84 % of players. FM's own scouted verdicts are transfer verdicts, so they are not "
                + "shown here. Change the question in the Interest filter.",
            JoinInterestKind.Either =>
                "Transfer or loan: the more open of the two answers, so a player who would only come on loan still shows as open. FM's own verdict is "
                + "kept wherever it says he would talk about a transfer. Change the question in the Interest filter.",
            _ =>
                "Transfer only: whether he would talk to you about a permanent move, in four words: 'Definitely interested', 'Likely interested', "
                + "'Unlikely' or 'Not interested'. For players your club has evaluated, FM's own verdict read from the save (FM's exact word is in the "
                + "reasons). For everyone else our estimate, fitted to FM's own Transfer only interest filter. It weighs whether he is under contract "
                + "(which holds him less against a bigger club, and less again if you play in a top division), how big a name he is next to your club, "
                + "a bigger division, years left on his deal, how recently he joined, and FM's own arithmetic for squad strength, stature, competition "
                + "and playing time. Built for shortlisting: on eight careers it was not fitted to, 'Definitely interested' agreed with FM 96 % of the "
                + "time or more; 'Likely interested' is closer to a coin flip at a small club. 'Ruled out' means he is retiring or joining another "
                + "club. 'Unknown' means we could not say. Switch to Loan only or Transfer or loan in the Interest filter.",
        };
        // A Text-scale column, hidden by default and 180 wide. It carries the shared
        // "JoinLikelihoodBand" visibility key that IsInterestColumn tests, and the question's
        // short name goes in as the last argument.
        return new PlayerColumn(field, "Interest", "Interest in joining us", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 180, null, PlayerColumnPhase.Combined, explanation, null, null, "JoinLikelihoodBand", false, null, null, header);
    }

    /// <summary>
    /// The columns a "score at least X" filter is allowed on: the plain and 0-100 columns outside
    /// the identity filters, plus the position columns on a score scale. Role fit stays off, since
    /// it answers to a filter of its own.
    /// </summary>
    /// <remarks>
    /// The standout-skill band columns stay off too: their card filter is the bands, which already
    /// keeps the Strong-or-better in each skill.
    /// </remarks>
    public static IReadOnlyList<PlayerColumn> ScoreFilterable(IReadOnlyList<PlayerColumn> positionColumns) => [
        .. PlainFilterable,
        .. positionColumns.Where(c => c.Scale is PlayerColumnScale.Plain or PlayerColumnScale.Score100 or PlayerColumnScale.Score200 or PlayerColumnScale.Percentile or PlayerColumnScale.RoleFit or PlayerColumnScale.EffectiveCa or PlayerColumnScale.Score20 && !DedicatedFilterKeys.Contains(SlotNeutralKey(c.VisibilityKey)) && !c.VisibilityKey.StartsWith(SkillBandKeyPrefix, StringComparison.Ordinal)),
    ];

    /// <summary>
    /// FM's own scale for a score column's filter: 0-20 for attributes and familiarity, 0-100 for
    /// the 0-100 scores, percentiles and standout bands, and the engine's own window for CA vs CA
    /// and each effective CA column. A plain column's range is whatever its real data runs to -
    /// wage and asking price go wide, ages fit in 14-60.
    /// </summary>
    public static (int Minimum, int Maximum) FilterBounds(PlayerColumn column) => column.Scale switch {
        PlayerColumnScale.Attribute or PlayerColumnScale.Familiarity => (0, 20),
        PlayerColumnScale.Score100 or PlayerColumnScale.Percentile or PlayerColumnScale.SkillBand => (0, 100),
        PlayerColumnScale.Score20 => (0, 20),
        PlayerColumnScale.CaDelta => (-200, 200),
        PlayerColumnScale.EffectiveCa => (0, 200),
        _ => PlainBounds(column.Property),
    };

    /// <summary>
    /// Filter ranges for Plain-scale columns, keyed by property name. Age gives (14, 60) and a
    /// property starting with "MeMktSur" gives (-100, 100). Anything not listed falls to (0, 200),
    /// which covers role scores and caps. The asking-price bound of int.MaxValue leaves room above
    /// the not-for-sale figure the price column's explanation mentions.
    /// </summary>
    private static (int Minimum, int Maximum) PlainBounds(string property) => property switch {
        "Age" => (14, 60),
        "HeightCm" => (120, 230),
        "GrowthLeftPercentage" => (0, 100),
        "WageGbpPerWeek" => (0, 5_000_000),
        "AskingPriceGbp" => (0, int.MaxValue),
        "HomeReputation" or "CurrentReputation" or "WorldReputation" => (0, 10_000),
        _ when property.StartsWith("MeMktSur", StringComparison.Ordinal) => (-100, 100),
        _ => (0, 200),
    };

    /// <summary>Blocks in display order, one per section.</summary>
    public static IReadOnlyList<PlayerColumnBlock> SectionsOf(IEnumerable<PlayerColumn> columns) {
        // An argument that is already a read-only list goes through as it is; any other sequence
        // is copied once into a list.
        return BuildSections(columns as IReadOnlyList<PlayerColumn> ?? [.. columns]);
    }

    /// <summary>
    /// <see cref="PlayerColumnSection.Attributes"/> subgroups in pop-up order, which is not FM's profile order:
    /// technical, then goalkeeping, then set pieces, then mental, then physical, then hidden
    /// last. Every other section keeps its order. Taken on the block, not on its columns, so
    /// the pop-up's header ranges track the order it is drawn in.
    /// </summary>
    public static PlayerColumnBlock InPopupOrder(PlayerColumnBlock block) {
        // Only the Attributes block is reordered. Every other block comes back as the same
        // instance.
        if (block.Section != PlayerColumnSection.Attributes) {
            return block;
        }
        // Ranks by display name, as GroupName gives it: "Technical" 0, "Goalkeeping" 1, "Set
        // pieces" 2, "Mental" 3, "Physical" 4, "Hidden" 5.
        var rank = AttributeRowOrder.Select(GroupName).ToList();
        // A subgroup whose name is not ranked (IndexOf gives -1) sorts after every ranked one.
        // Because OrderBy is stable, such subgroups keep their relative order. Matching is by
        // name, so a subgroup whose name differs from GroupName's wording falls to the end.
        var ordered = block.Subgroups.OrderBy(subgroup => { var at = rank.IndexOf(subgroup.Name); return at >= 0 ? at : rank.Count; }).ToList();
        // A record copy with only the subgroup list replaced; the block passed in keeps its
        // original order.
        return block with { Subgroups = ordered };
    }

    /// <summary>The name each group is shown under.</summary>
    public static string GroupName(PlayerColumnGroup group) => group switch {
        PlayerColumnGroup.Identity => "Identity",
        PlayerColumnGroup.SetPieces => "Set pieces",
        PlayerColumnGroup.Positions => "Familiarity",
        PlayerColumnGroup.RoleFit => "Role fit",
        PlayerColumnGroup.RoleScores => "Role scores (attribute groups)",
        PlayerColumnGroup.JoinLikelihood => "Likelihood to join",
        PlayerColumnGroup.Eligibility => EligibilityInScope ? (ReleaseFeatures.WorkPermits ? "Permit and registration" : "Squad registration") : "Work permit (estimate)",
        PlayerColumnGroup.MatchEngine => "Ability at this position",
        PlayerColumnGroup.MatchEngineSkills => "Standout skills",
        PlayerColumnGroup.TacticalFit => TacticalFitSubgroup,
        _ => group.ToString(),
    };

    /// <summary>Which block each group is drawn in.</summary>
    public static PlayerColumnSection SectionOf(PlayerColumnGroup group) => group switch {
        PlayerColumnGroup.Identity => PlayerColumnSection.Identity,
        PlayerColumnGroup.Positions => PlayerColumnSection.Positions,
        PlayerColumnGroup.RoleFit or PlayerColumnGroup.RoleScores or PlayerColumnGroup.MatchEngine or PlayerColumnGroup.MatchEngineSkills or PlayerColumnGroup.TacticalFit => PlayerColumnSection.Position,
        PlayerColumnGroup.JoinLikelihood or PlayerColumnGroup.Eligibility => PlayerColumnSection.Identity,
        _ => PlayerColumnSection.Attributes,
    };

    /// <summary>
    /// Display name per section. Sections without a special name show their enum name, so Identity
    /// and Attributes read as themselves.
    /// </summary>
    public static string SectionName(PlayerColumnSection section) => section switch {
        PlayerColumnSection.Positions => "Familiarity",
        PlayerColumnSection.Position => "At this position",
        PlayerColumnSection.Internals => "Model internals",
        _ => section.ToString(),
    };

    /// <summary>
    /// Any phase other than the two possession phases reads as "Combined".
    /// </summary>
    public static string PhaseName(PlayerColumnPhase phase) => phase switch {
        PlayerColumnPhase.InPossession => "In possession",
        PlayerColumnPhase.OutOfPossession => "Out of possession",
        _ => "Combined",
    };

    /// <summary>
    /// Sections <b>and</b> subgroups from the real columns each one holds, so the tree cannot
    /// drift from the catalogue.
    /// </summary>
    private static List<PlayerColumnBlock> BuildSections(IReadOnlyList<PlayerColumn> source) => [.. source
        .GroupBy(column => column.Section)
        .OrderBy(section => section.Key)
        .Select(section => new PlayerColumnBlock(
            section.Key,
            SectionName(section.Key),
            section.GroupBy(column => column.SubgroupName, StringComparer.Ordinal)
                .Select(subgroup => new PlayerColumnSubgroup(subgroup.Key, [.. subgroup], []))
                .ToList()))];

    /// <summary>The catalogue key the standout-skill band column for <paramref name="skill"/> is stored under.</summary>
    public static string SkillBandKey(string skill) => SkillBandKeyPrefix + skill;

    /// <summary>Every role at the position, offered as a choice.</summary>
    public static IReadOnlyList<RoleChoice> RolesFor(string positionKey) =>
        [.. PlayerScoreColumns.RolesFor(positionKey).Select(role => new RoleChoice(role))];

    /// <summary>
    /// The columns for one position: its ability columns, the chosen role's fit and its standout skills; with internals,
    /// the model's raw scores and every role's scores as well.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> ForPosition(string positionKey, RoleChoice? role, bool includeInternals, bool hasMatchEngineRoleFit, bool includeValueRank = true, IReadOnlySet<string>? unscoredRoleFit = null) {
        var position = positionKey;
        // Falls back to the raw key for a position the score catalogue lacks, so names and headers
        // still read.
        var name = PositionDisplayName(position);
        // A keeper gets none of the standout-skill columns, neither the bands nor, under
        // internals, their percentile and absolute faces or the absolute-position column.
        var isKeeper = position == "GK";
        // The note is appended to each of the four effective CA explanations for centre backs
        // only. For every other position it is empty, so the concatenation changes nothing.
        var centreBackNote = position == "CB"
            ? " Centre backs are no longer rated on aerial duels. The number of headers a defender wins turned out to say more about how often his team is exposed to crosses than about how good he is, so the rating uses the parts of defending that held steady and heading is reported separately as Aerial dominance. Centre-back ratings from before 21 November 2026 are not directly comparable with these."
            : string.Empty;

        // Six columns every position gets, in this grid order: effective CA now, peak now, if
        // familiar, peak if familiar, familiarity and vs CA. All but peak-if-familiar are visible
        // by default (the sixth argument). The identifier constant goes last, and ForNonCheat,
        // ForAddedSlot and the profile-score lookups match on it.
        var columns = new List<PlayerColumn> {
            new(MatchEngineScoreColumns.EffectiveCaNow(position), "Eff CA", "Effective CA at " + name, PlayerColumnGroup.MatchEngine, PlayerColumnScale.EffectiveCa, true, 100, null, PlayerColumnPhase.Combined, "What he is worth at this position today, in CA units: the current ability a typical player of the position needs to deliver what he delivers here now, familiarity included. Read it beside his CA. \"Uncalibrated\" means the position has too few players in this career to say - never a guess from the raw score." + centreBackNote, position, "Effective CA (now)", EffectiveCaNowKey),
            new(MatchEngineScoreColumns.PeakEffectiveCaNow(position), "Peak", "Peak effective CA at " + name, PlayerColumnGroup.MatchEngine, PlayerColumnScale.EffectiveCa, true, 90, null, PlayerColumnPhase.Combined, "Effective CA at his peak: what his attributes are projected to be worth at this position once he has developed as far as he is going to, with his familiarity as it is today. Read it beside Eff CA the way you read PA beside CA. Blank where there is no projection of him (the pass)." + centreBackNote, position, "Peak effective CA", PeakEffectiveCaNowKey),
            new(MatchEngineScoreColumns.EffectiveCa(position), "If familiar", "Effective CA at " + name + " if fully familiar", PlayerColumnGroup.MatchEngine, PlayerColumnScale.EffectiveCa, true, 110, null, PlayerColumnPhase.Combined, "The same figure once he has fully learned the position: what his attributes would be worth here as a natural. The gap to the \"now\" column is what retraining him would be worth. Equal to the now column where he is already natural there." + centreBackNote, position, "Effective CA (if fully familiar)", EffectiveCaKey),
            new(MatchEngineScoreColumns.PeakEffectiveCa(position), "Peak if fam", "Peak effective CA at " + name + " if fully familiar", PlayerColumnGroup.MatchEngine, PlayerColumnScale.EffectiveCa, false, 115, null, PlayerColumnPhase.Combined, "Peak effective CA once he has also fully learned the position: what retraining him would be worth at his peak. Blank where there is no projection of him (the pass)." + centreBackNote, position, "Peak effective CA (if fully familiar)", PeakEffectiveCaKey),
            new(MatchEngineScoreColumns.Familiarity(position), "Fam", "Familiarity at " + name, PlayerColumnGroup.MatchEngine, PlayerColumnScale.Familiarity, true, 95, null, PlayerColumnPhase.Combined, "FM's own 1-20 rating for how well he knows the position, and what it does to the impact score: a natural keeps all of it, an accomplished player 96%, competent 90%, unconvincing 82%, and a position he has never played 60%.", position, "Familiarity", FamiliarityKey),
            new(MatchEngineScoreColumns.CaDelta(position), "vs CA", "vs CA at " + name, PlayerColumnGroup.MatchEngine, PlayerColumnScale.CaDelta, true, 95, null, PlayerColumnPhase.Combined, "Effective CA if fully familiar, less his actual CA. Positive means his ability is in the attributes the match engine rewards at this position; negative means ability is tied up in things it barely uses here. Familiarity is left out on purpose - the familiarity column says that - so this is about his build, not his training. For keepers the margin over CA is small - shot-stopping barely repeats season to season - so read a keeper's figure as a lean, not a verdict.", position, "vs CA", VsCaKey)
        };

        // Value rank can be left out. ForScopes passes its own flag straight through, and callers
        // that don't set one get the column.
        if (includeValueRank) {
            columns.Add(new PlayerColumn(MatchEngineScoreColumns.MarketSurplusPercentileAt(position), "Value rank", "Value rank at " + name, PlayerColumnGroup.MatchEngine, PlayerColumnScale.Percentile, true, 105, null, PlayerColumnPhase.Combined, "Where he ranks, 0-100, among the players who play this position for producing more than his price tag predicts: his raw impact here beyond what reputation, age and ability together buy on the market. The top of this list is players who out-produce what they cost. On the ten-season panel this was the strongest cheap-performer signal measured. With projected attributes on (the Backroom pass), it ranks his impact at his projected peak against today's price instead: who to buy before the rise.", position, "Value rank", ValueRankKey));
        }

        // ForScopes passes null here and adds one role fit per distinct role itself, keyed by
        // slot. A position shared by two scopes therefore never gets a role fit twice.
        if (role is not null) {
            columns.Add(RoleFitColumn(role, hasMatchEngineRoleFit, unscoredRoleFit));
        }

        if (!isKeeper) {
            // One band column per skill description. Each is keyed by SkillBandKey, so
            // ScoreFilterable can drop the whole family by the "Pos:Skill:" prefix, leaving the
            // bands to their own filter.
            foreach (var skill in MatchEngineSkillDescriptions.All) {
                var display = SkillName(skill);
                // Hidden by default, on the SkillBand scale that FilterBounds gives 0 to 100. The
                // explanation ends with the skill's own tooltip, which is handed
                // PositionDisplayName to name positions.
                columns.Add(new PlayerColumn(MatchEngineSkillScoreColumns.SurplusPercentile(skill.Key, position), display, display + " for his level, at " + name, PlayerColumnGroup.MatchEngineSkills, PlayerColumnScale.SkillBand, false, SkillWidth(display), null, PlayerColumnPhase.Combined, "How unusually good he is at this for a player of his level who plays this position: Elite is the top 5% of them, Strong the top 20%, Average the middle, Below the bottom 20% and Poor the bottom 5%. Measured at the chosen position against players FM rates competent or better there. Blank where the skill is not measured for this position. " + skill.Tooltip(PositionDisplayName), position, display, SkillBandKey(skill.Key)));
            }
        }

        // Callers without internals stop here, so the public columns come out in the same order
        // whether or not internals follow.
        if (!includeInternals) {
            return columns;
        }

        // Internals start here. They carry "Int:"-prefixed identifiers, are hidden by default and
        // pass true in the trailing argument. This one is raw impact scaled by familiarity, the
        // input effective CA now is mapped from.
        columns.Add(new PlayerColumn(MatchEngineScoreColumns.Adjusted(position), "Impact now", "Raw impact at " + name + " (now)", PlayerColumnGroup.MatchEngine, PlayerColumnScale.Score100, false, 105, null, PlayerColumnPhase.Combined, "The raw impact score scaled by how well he knows the position, so it is what he could deliver there today rather than what his attributes would be worth if he learned it. The ingredient effective CA (now) is mapped from.", position, "Raw impact (now)", "Int:Adj", true));
        // Raw impact as if fully familiar, the input the if-familiar effective CA is mapped from.
        columns.Add(new PlayerColumn(MatchEngineScoreColumns.Raw(position), "Impact fam", "Raw impact at " + name + " (if fully familiar)", PlayerColumnGroup.MatchEngine, PlayerColumnScale.Score100, false, 105, null, PlayerColumnPhase.Combined, "What his attributes are worth to the match engine in this position, out of 100, as if he had learned it. Not a role fit: it weights what actually decides matches, so a technically superb but slow playmaker can score well as a role and poorly here. The ingredient effective CA if fully familiar is mapped from.", position, "Raw impact (if fully familiar)", "Int:Raw", true));
        // Market surplus in score points, on the Plain scale. It is a position column outside the
        // dedicated filters, so ScoreFilterable offers a "score at least X" card for it.
        columns.Add(new PlayerColumn(MatchEngineScoreColumns.MarketSurplusAt(position), "Surplus", "Market surplus points at " + name, PlayerColumnGroup.MatchEngine, PlayerColumnScale.Plain, false, 100, null, PlayerColumnPhase.Combined, "Match-engine score at this position beyond what reputation, age and ability together predict, in score points - the number the value rank ranks. Positive means he produces more than players priced like him.", position, "Market surplus (points)", "Int:MktSur", true));

        // The same skills, a second face each: the number behind the band, between 0 and 100, and the absolute score.
        if (!isKeeper) {
            // The percentile face reads the same stored property as the band column above, but on
            // the Percentile scale, so the number behind each band can be shown. Its identifier
            // starts "Int:Skill:", not the band prefix, so ScoreFilterable does not exclude it.
            foreach (var skill in MatchEngineSkillDescriptions.All) {
                var display = SkillName(skill);
                var tooltip = skill.Tooltip(PositionDisplayName);
                columns.Add(new PlayerColumn(MatchEngineSkillScoreColumns.SurplusPercentile(skill.Key, position), display + " %", display + " percentile for his level, at " + name, PlayerColumnGroup.MatchEngineSkills, PlayerColumnScale.Percentile, false, SkillWidth(display), null, PlayerColumnPhase.Combined, "The number behind the band: where his surplus on this skill ranks against everyone who plays the chosen position, 0-100. " + tooltip, position, display + " percentile", "Int:Skill:" + skill.Key + ":Pct", true));
            }
            // The absolute face reads a property keyed by the skill alone, not the position,
            // because that score is measured at his best-suited position. The text column below
            // records which position that was.
            foreach (var skill in MatchEngineSkillDescriptions.All) {
                var display = SkillName(skill);
                var tooltip = skill.Tooltip(PositionDisplayName);
                columns.Add(new PlayerColumn(MatchEngineSkillScoreColumns.Raw(skill.Key), display + " abs", display + " absolute score", PlayerColumnGroup.MatchEngineSkills, PlayerColumnScale.Plain, false, SkillWidth(display), null, PlayerColumnPhase.Combined, "The absolute score out of 100, before any comparison with his ability - so it answers \"who is the best header of the ball on this list\" rather than \"who is unusually good in the air for his level\". Measured at his best suited position, not the chosen one. It rises with overall ability, so a shortlist is usually better ranked on the band. " + tooltip, position, display + " absolute", "Int:Skill:" + skill.Key + ":Raw", true));
            }

            // A Text-scale companion to the absolute scores, under the identifier "Int:SkillPos".
            // Text columns are not score-filterable.
            columns.Add(new("MeSkillPosition", "Abs pos", "Position the absolute skill scores were measured at", PlayerColumnGroup.MatchEngineSkills, PlayerColumnScale.Text, false, 130, null, PlayerColumnPhase.Combined, "The position the absolute skill scores were measured at - his best suited position. An absolute score only means something paired with a position, so it is stored beside them.", position, "Absolute scores measured at", "Int:SkillPos", true));
        }
        // Every role the score catalogue lists for the position, each with its own phase.
        foreach (var option in RolesFor(position)) {
            var scored = option.Role;
            // A role is either in or out of possession. That choice sets both the column phase and
            // the "IP"/"OOP" suffix on the header.
            var phase = scored.IsInPossession ? PlayerColumnPhase.InPossession : PlayerColumnPhase.OutOfPossession;
            var phaseName = scored.IsInPossession ? "IP" : "OOP";

            // The match-engine fit is added only where the release has it and the role is scored.
            // An unscored role gets only the attribute-group score below.
            if (hasMatchEngineRoleFit && MatchEngineRoleFitColumns.IsScoredRole(position, scored.Phase, scored.RoleId, unscoredRoleFit)) {
                var fitColumn = MatchEngineRoleFitColumns.Column(position, scored.Phase, scored.RoleId);
                // The sub-header names the phase, e.g. "Role fit - in possession". The identifier
                // embeds the fit column's property, so each role's internal fit stays distinct.
                columns.Add(new PlayerColumn(fitColumn, scored.ShortName + " " + phaseName, option.DisplayName + " fit", PlayerColumnGroup.RoleFit, PlayerColumnScale.RoleFit, false, HeaderWidth(scored.ShortName + " " + phaseName), "Role fit - " + PhaseName(phase).ToLowerInvariant(), phase, RoleFitExplanations.MatchEngineRole, position, scored.DisplayName, "Int:RoleFit:" + fitColumn, true));
            }

            // The attribute-group score is added for every role, scored or not. Its width comes
            // from HeaderWidth: a 12-character header gives 62 + 90 = 152.
            columns.Add(new PlayerColumn(scored.Column, scored.ShortName + " " + phaseName + " (ag)", option.DisplayName + " score (attribute groups)", PlayerColumnGroup.RoleScores, PlayerColumnScale.Plain, false, HeaderWidth(scored.ShortName + " " + phaseName + " (ag)"), "Role scores (attribute groups) - " + PhaseName(phase).ToLowerInvariant(), phase, RoleFitExplanations.AttributeGroupRole, position, scored.DisplayName, "Int:Role:" + scored.Column, true));
        }

        return columns;
    }

    /// <summary>The key a column is stored under once a second scope repeats its position.</summary>
    public static string SlotKey(string key, int slot) => slot > 1 ? $"{key}#{slot}" : key;

    /// <summary>The key without its slot suffix: slot 1 is the column's own key, slot 2 and up carry a suffix.</summary>
    private static string SlotNeutralKey(string key) {
        // LastIndexOf returns -1 when there is no '#', and 0 when '#' comes first. Both keep the
        // key whole, so only a real suffix is cut: "Pos:EffCaNow#2" becomes "Pos:EffCaNow".
        var suffix = key.LastIndexOf('#');
        return suffix <= 0 ? key : key[..suffix];
    }

    /// <summary>
    /// One set of position columns per distinct position, named for the position once the scopes
    /// name more than one, and one role fit - with FM's role rating beside it where the release has
    /// one - per role, however many scopes name it. The standout skills go last.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> ForScopes(IReadOnlyList<SearchScope> scopes, bool hasMatchEngineRoleFit, bool includeValueRank = true, IReadOnlySet<string>? unscoredRoleFit = null, bool hasFmRoleRating = false, bool showsRoleRating = false) {
        // The game's role rating takes the role fit's place as the default-visible column only
        // when the release has it and the view asks for it. Otherwise the fit is visible and any
        // rating starts hidden.
        var ratingCard = hasFmRoleRating && showsRoleRating;
        // True when the scopes name more than one distinct position. Headers and subgroups then
        // carry the position so the two families stay apart. Two scopes at the same position leave
        // it false.
        var repeats = scopes.Select(scope => scope.PositionKey).Distinct(StringComparer.Ordinal).Count() > 1;

        // Any second scope, even at the same position, names each role column for its role, since
        // two role fits would otherwise share the header "Role fit".
        var pinned = scopes.Count > 1;
        var columns = new List<PlayerColumn>();
        var apiSkillColumns = new List<PlayerColumn>();
        // Positions already expanded. A later scope at a position already seen adds no position
        // columns, so the first scope to name a position decides its keys.
        var staticReadings = new HashSet<string>(StringComparer.Ordinal);
        // Role ids that already have a fit column. The id is the role's score-column property, so
        // a role shared by several scopes appears once.
        var roles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var scope in scopes) {
            if (staticReadings.Add(scope.PositionKey)) {
                // Roles and internals are left out here; the role columns come from the scope
                // below.
                foreach (var column in ForPosition(scope.PositionKey, null, includeInternals: false, hasMatchEngineRoleFit, includeValueRank, unscoredRoleFit)) {
                    // The primary scope keeps the bare keys. Other scopes get the "#slot" suffix,
                    // and some columns start hidden there (see ForAddedSlot).
                    var slotted = scope.IsPrimary ? column : ForAddedSlot(column, scope.Slot);
                    var named = repeats ? NamedForPosition(slotted, scope.PositionKey) : slotted;
                    (named.Group == PlayerColumnGroup.MatchEngineSkills ? apiSkillColumns : columns).Add(named);
                }
            }
            // Only a scope with a role whose id is new adds role columns.
            if (scope.Role is not null && roles.Add(scope.Role.Id)) {
                // The role fit is keyed by its scope's slot: slot 1 keeps "Pos:RoleFit", slot 2
                // gives "Pos:RoleFit#2". Its default visibility is the opposite of the rating
                // card's.
                var fit = RoleFitColumn(scope.Role, hasMatchEngineRoleFit, unscoredRoleFit) with { Key = SlotKey(RoleFitKey, scope.Slot), VisibleByDefault = !ratingCard };
                columns.Add(pinned ? NamedForRole(fit, scope.Role) : fit);
                if (hasFmRoleRating) {
                    // The rating follows its fit under the rating key with the same slot suffix,
                    // visible by default only when the rating card is on.
                    var rating = FmRoleRatingColumn(scope.Role) with { Key = SlotKey(FmRoleRatingKey, scope.Slot), VisibleByDefault = ratingCard };
                    columns.Add(pinned ? NamedForRole(rating, scope.Role) : rating);
                }
            }
        }
        // Every position's skill columns come after all the ability and role columns, so the
        // standout skills sit together at the end of the grid.
        return [.. columns, .. apiSkillColumns];
    }

    /// <summary>
    /// Only the development score is rewritten: the 1-20 attribute column becomes a Text column
    /// whose reader maps the stored number to a band through DevelopmentBands. Every other column
    /// passes through unchanged. A row without a score reads null and shows blank.
    /// </summary>
    private static PlayerColumn Banded(PlayerColumn column) => column.Property != "DevelopmentScore" ? column : column with {
        Scale = PlayerColumnScale.Text,
        Name = "Development",
        Label = "Development (band)",
        Explanation = "How well his personality supports developing towards his potential, in four bands of our own score: Excellent (about the top tenth of players), Good, Average and Poor.",
        Reader = row => PlayerRowReader.Number(row, "DevelopmentScore") is { } value ? DevelopmentBands.For(value) : null,
    };

    /// <summary>
    /// The columns the non-cheat grid offers out of <paramref name="columns"/>: only what FM's own
    /// game shows, with effective CA and value rank redrawn as stars, and nothing that would give a
    /// hidden figure away.
    /// </summary>
    /// <remarks><paramref name="stars"/> is the table the effective CA columns are drawn against.</remarks>
    public static IReadOnlyList<PlayerColumn> ForNonCheat(IEnumerable<PlayerColumn> columns, LeagueStars stars) {
        // Both arguments are required. The star table is captured by every effective CA reader
        // built below.
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(stars);

        var result = new List<PlayerColumn>();
        foreach (var column in columns) {
            // The first gate drops internal columns and any column whose property the non-cheat
            // view doesn't show, before any rewriting.
            if (column.Internal || !IxreVia.Contracts.NonCheat.ShowsPlayerProperty(column.Property)) {
                continue;
            }

            // Matching below is on the slot-free key, so a second scope's "#2" columns are treated
            // like the first scope's.
            var key = SlotNeutralKey(column.VisibilityKey);
            // Both the grid's role rating and the pinned ratings ("Pin:Rating:1", "Pin:Rating:2")
            // are dropped.
            if (key == FmRoleRatingKey || key.StartsWith(PinnedRoleRatingKeyPrefix, StringComparison.Ordinal)) {
                continue;
            }

            // The four effective CA columns are redrawn as star columns rather than dropped.
            if (key == EffectiveCaNowKey || key == EffectiveCaKey || key == PeakEffectiveCaNowKey || key == PeakEffectiveCaKey) {
                // A star needs a position to look up in the league table, so a column without one
                // is dropped.
                if (column.Position is not { } position) {
                    continue;
                }
                // Two flags pick one of four names, labels and explanations. PeakEffectiveCaKey
                // sets both, giving "Peak stars at ... if fully familiar"; EffectiveCaNowKey sets
                // neither, giving "Stars at ..." and "Stars (now)".
                var peak = key is PeakEffectiveCaNowKey or PeakEffectiveCaKey;
                var familiar = key is EffectiveCaKey or PeakEffectiveCaKey;
                // Kept in locals so each reader closes over this column's property and position
                // alone.
                var property = column.Property;
                var named = PositionDisplayName(position);
                // "Eff CA" in the header becomes "Stars", so "CB Eff CA" reads "CB Stars". Headers
                // without it, such as "Peak", keep their text.
                result.Add(column with {
                    Header = column.Header.Replace("Eff CA", "Stars", StringComparison.Ordinal),
                    Name = peak ? (familiar ? "Peak stars at " + named + " if fully familiar" : "Peak stars at " + named) : (familiar ? "Stars at " + named + " if fully familiar" : "Stars at " + named),
                    Label = peak ? (familiar ? "Peak stars (if fully familiar)" : "Peak stars") : (familiar ? "Stars (if fully familiar)" : "Stars (now)"),
                    Scale = PlayerColumnScale.Stars,
                    Explanation = peak
                        ? (familiar
                            ? "How good he is projected to be here at his peak once fully familiar with the position, in stars against the best player each club in your league has here today. Blank where there is no projection of him (the pass)."
                            : "How good he is projected to be here at his peak, familiarity as today, in stars against the best player each club in your league has here today: FM's potential stars, drawn our way. Blank where there is no projection of him (the pass).")
                        : (familiar
                            ? "How good he would be here once fully familiar with the position, in stars against the best player each club in your league has here. Our own rating, drawn the way FM draws its stars."
                            : "How good he is here today, familiarity counted, in stars against the best player each club in your league has here: three is a starter at the weaker end of your league, five one of its best. Our own rating, drawn the way FM draws its stars."),
                    Reader = row => PlayerRowReader.Number(row, property) is { } value ? stars.Stars(position, value) : null,
                });
                // The rewritten copy replaces the original, which is not added.
                continue;
            }

            // Value rank becomes a star rating computed from its 0-100 percentile by
            // StarRating.FromPercentile. "CB Value rank" becomes "CB Value".
            if (key == ValueRankKey) {
                var property = column.Property;
                result.Add(column with {
                    Header = column.Header.Replace("Value rank", "Value", StringComparison.Ordinal),
                    Label = "Value (stars)",
                    Scale = PlayerColumnScale.Stars,
                    Explanation = "Value for money at this position, in stars: how much he gives on the pitch for what the market charges, against every player scored here. Five is the best tenth.",
                    Reader = row => PlayerRowReader.Number(row, property) is { } value ? StarRating.FromPercentile(value) : null,
                });
                continue;
            }

            // Any remaining column on the effective CA or 0-20 score scale that reaches this point
            // is dropped, such as the joint effective CA columns, the pinned "Pin:Now:CB"-style
            // effective CA columns, or the Score20 role fit averages.
            if (column.Scale is PlayerColumnScale.EffectiveCa or PlayerColumnScale.Score20) {
                continue;
            }

            // Everything still left is kept as it is, apart from the two pair effective CA keys.
            if (key != PairEffectiveCaKey && key != PeakPairEffectiveCaKey) {
                result.Add(column);
            }
        }

        return result;
    }

    /// <summary>The averaged columns a dual-position search adds: role fit across the two roles, and effective CA now and at peak across the two positions.</summary>
    public static IReadOnlyList<PlayerColumn> PairAverageColumns(PairAverageSpec pair, RoleChoice? firstRole, RoleChoice? secondRole, string firstPosition, string secondPosition) {
        var columns = new List<PlayerColumn>(2);
        // The averaged role fit needs at least two fits in the pair spec and both roles chosen;
        // otherwise it is left out and only the effective CA pair can follow.
        if (pair.RoleFit.Count >= 2 && firstRole is not null && secondRole is not null) {
            columns.Add(new(
                "PairRoleFit",
                "Avg fit",
                "Role fit averaged: " + firstRole.DisplayName + " and " + secondRole.DisplayName,
                PlayerColumnGroup.RoleFit,
                PlayerColumnScale.RoleFit,
                true,
                90,
                null,
                PlayerColumnPhase.Combined,
                "The mean of his fit as " + firstRole.DisplayName + " and as " + secondRole.DisplayName + ", out of 20: " +
                "how well he covers both. Blank when either fit is.",
                firstPosition,
                "Role fit, both roles averaged",
                PairRoleFitKey));
        }

        // The two joint effective CA columns, now and peak, are added together whenever the spec
        // holds at least two effective CA entries, independent of the roles.
        if (pair.EffectiveCa.Count >= 2) {
            // The first position stands as the column's position for all three pair columns.
            columns.Add(new(
                "PairEffectiveCa",
                "Joint Eff CA",
                "Effective CA averaged: " + PositionDisplayName(firstPosition) + " and " + PositionDisplayName(secondPosition),
                PlayerColumnGroup.MatchEngine,
                PlayerColumnScale.EffectiveCa,
                true,
                115,
                null,
                PlayerColumnPhase.Combined,
                "The mean of his effective CA today at " + PositionDisplayName(firstPosition) + " and at " + PositionDisplayName(secondPosition) +
                    ", familiarity counted: what he is worth across the two. " +
                    "Blank when he cannot be scored at either.",
                firstPosition,
                "Effective CA, both positions averaged",
                PairEffectiveCaKey));
            columns.Add(new(
                "PeakPairEffectiveCa",
                "Joint peak",
                "Peak effective CA averaged: " + PositionDisplayName(firstPosition) + " and " + PositionDisplayName(secondPosition),
                PlayerColumnGroup.MatchEngine,
                PlayerColumnScale.EffectiveCa,
                true,
                105,
                null,
                PlayerColumnPhase.Combined,
                "The mean of his peak effective CA at " + PositionDisplayName(firstPosition) + " and at " + PositionDisplayName(secondPosition) + ", read off his projection. Blank where there is no " +
                    "projection of him (the pass).",
                firstPosition,
                "Peak effective CA, both positions averaged",
                PeakPairEffectiveCaKey));
        }

        return columns;
    }

    /// <summary>The pinned ability group's name: current ability where CA and PA are shown, effective CA otherwise.</summary>
    public static string AbilityGroupName(bool showsCurrentAbility) => showsCurrentAbility ? "Current Ability" : "Effective CA";

    /// <summary>
    /// The profile scores pinned beside the grid: CA and PA, or effective CA at each scope position
    /// (now, or at his peak when <paramref name="projected"/>) with their average across positions;
    /// then role fit per role, now and if fully familiar - or FM's role rating in its place.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> ProfileScoreColumns(IReadOnlyList<SearchScope> scopes, bool hasMatchEngineRoleFit, IReadOnlySet<string> unscoredRoleFit, bool showsCurrentAbility, bool projected = false, bool showsRoleRating = false) {
        // Columns are returned in pinned-group order: the ability group first, then either role
        // fit or role rating.
        var pinned = new List<PlayerColumn>();
        var abilityGroup = AbilityGroupName(showsCurrentAbility);

        // With CA shown, the ability group is just CA and PA, keyed "Pin:CA" and "Pin:PA".
        // ProfileScoreLabel reads those two-part keys back as "CA" and "PA".
        if (showsCurrentAbility) {
            pinned.Add(new("CurrentAbility", "CA", "Current ability",
                PlayerColumnGroup.Identity, PlayerColumnScale.Plain, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined,
                null, null, null, "Pin:CA", false, null, abilityGroup));
            pinned.Add(new("PotentialAbility", "PA", "Potential ability",
                PlayerColumnGroup.Identity, PlayerColumnScale.Plain, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined,
                null, null, null, "Pin:PA", false, null, abilityGroup));
        } else {
            // Distinct positions in scope order. A second scope at the same position adds no
            // column.
            var positions = scopes.Select(scope => scope.PositionKey).Distinct(StringComparer.Ordinal).ToList();
            // The per-position sub-headers and the average column appear only with at least two
            // positions.
            var pinnedPositions = positions.Count > 1;
            // Now and peak, each familiarity-counted and as if fully familiar; projected picks the peak pair.
            foreach (var ability in new[] {
                ("Now", "now, familiarity counted", (Func<string, string>)MatchEngineScoreColumns.EffectiveCaNow, "PairEffectiveCa", "What he is worth at this position today, in CA units: the current ability a typical player of the position needs to deliver what he delivers here now, familiarity included. Read it beside his CA. \"Uncalibrated\" means the position has too few players in this career to say - never a guess from the raw score.", false),
                ("Now fam", "now, if fully familiar", (Func<string, string>)MatchEngineScoreColumns.EffectiveCa, "PairEffectiveCaIfFamiliar", "The same figure once he has fully learned the position: what his attributes would be worth here as a natural. The gap to the \"now\" column is what retraining him would be worth. Equal to the now column where he is already natural there.", false),
                ("Peak", "at his projected peak, familiarity counted", (Func<string, string>)MatchEngineScoreColumns.PeakEffectiveCaNow, "PeakPairEffectiveCa", "Effective CA at his peak: what his attributes are projected to be worth at this position once he has developed as far as he is going to, with his familiarity as it is today. Read it beside Eff CA the way you read PA beside CA. Blank where there is no projection of him (the pass).", true),
                ("Peak fam", "at his projected peak, if fully familiar", (Func<string, string>)MatchEngineScoreColumns.PeakEffectiveCa, "PeakPairEffectiveCaIfFamiliar", "Peak effective CA once he has also fully learned the position: what retraining him would be worth at his peak. Blank where there is no projection of him (the pass).", true)
            }.Where(ability => ability.Item6 == projected)) {
                // The projected flag keeps either the two "Now" entries or the two "Peak" entries,
                // each expanded by position below.
                var (prefix, asterisked, column, averageKey, explanation, _) = ability;
                // One column per position, keyed "Pin:<prefix>:<position>", e.g. "Pin:Now fam:CB".
                // MoveProfileScoreKey and ProfileScoreKeyFor rely on this three-part form.
                foreach (var position in positions) {
                    pinned.Add(new(column(position), prefix, abilityGroup + " at " + PositionDisplayName(position) + " - " + asterisked,
                    PlayerColumnGroup.MatchEngine, PlayerColumnScale.EffectiveCa, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined,
                    explanation, position, null, "Pin:" + prefix + ":" + position, false, null, abilityGroup, pinnedPositions ? position : null));
                }
                // The average is keyed "Pin:<prefix>:Avg" with the sub-header "Avg", reads the
                // pair property from the tuple, and stands at the first position. With CB and GK
                // and projected off, this gives six columns: Now:CB, Now:GK, Now:Avg, then the
                // same three for "Now fam".
                if (pinnedPositions) {
                    pinned.Add(new(averageKey, prefix, abilityGroup + ", " + string.Join(" and ", positions.Select(PositionDisplayName)) + " averaged - " + asterisked,
                    PlayerColumnGroup.MatchEngine, PlayerColumnScale.EffectiveCa, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined,
                    explanation, positions[0], null, "Pin:" + prefix + ":Avg", false, null, abilityGroup, "Avg"));
                }
            }
        }

        // At most two roles, from the first scopes that carry one. The pinned keys and properties
        // number them 1 and 2 in that order.
        var rolePairs = scopes.Where(scope => scope.Role is not null).Take(2).ToList();
        // Short phase tag used as the header of each pinned role column.
        string Phase(SearchScope scope) => scope.Role!.Role.IsInPossession ? "IP" : "OOP";
        // Inside this method the local PhaseName hides the static PhaseName(PlayerColumnPhase), so
        // only this SearchScope form can be called here.
        string PhaseName(SearchScope scope) => scope.Role!.Role.IsInPossession ? "In Possession" : "Out of Possession";

        // Without the role rating, each role gets two fit columns, now and if fully familiar, and
        // each pair is followed by its average when both roles are present. Keys run Pin:FitNow:1,
        // Pin:FitNow:2, Pin:FitNow:Avg, then the same under Pin:FitFam.
        if (!showsRoleRating) {
            for (var i = 0; i < rolePairs.Count; i++) {
                var role = rolePairs[i].Role!;
                // The now column reads a property chosen by index ("RoleFitWithFamiliarity1" or
                // "2"), not by role, so its value follows the order of rolePairs.
                pinned.Add(new(i == 0 ? "RoleFitWithFamiliarity1" : "RoleFitWithFamiliarity2", Phase(rolePairs[i]), $"Role Fit {PhaseName(rolePairs[i])} ({role.DisplayName}) - now, familiarity counted", PlayerColumnGroup.RoleFit, PlayerColumnScale.RoleFit, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined, "His role fit out of 20 as he is today: the match-engine fit, which assumes he knows the position, weighted by his familiarity there as his effective CA is.", role.Role.PositionKey, "Role fit " + PhaseName(rolePairs[i]).ToLowerInvariant() + ", familiarity counted", $"Pin:FitNow:{i + 1}", false, null, RoleFitGroupName, "now"));
            }
            // The average is on the Score20 scale, not RoleFit, and ScoreFilterable's scale list
            // includes Score20.
            if (rolePairs.Count == 2) {
                pinned.Add(new("PairRoleFitWithFamiliarity", "Avg", "Role Fit, in and out of possession averaged - now, familiarity counted", PlayerColumnGroup.RoleFit, PlayerColumnScale.Score20, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined, null, rolePairs[0].PositionKey, "Role fit averaged, familiarity counted", "Pin:FitNow:Avg", false, null, RoleFitGroupName, "now"));
            }
            for (var i = 0; i < rolePairs.Count; i++) {
                var scope = rolePairs[i];
                // The if-familiar column starts from RoleFitColumn, so it keeps that column's
                // property, scale, reader and explanation. Only the display, width, subgroup, key
                // and group fields are replaced.
                var unfamiliar = RoleFitColumn(scope.Role!, hasMatchEngineRoleFit, unscoredRoleFit);
                pinned.Add(unfamiliar with { Header = Phase(scope), Name = $"Role Fit {PhaseName(scope)} ({scope.Role!.DisplayName}) - if fully familiar", Label = "Role fit " + PhaseName(scope).ToLowerInvariant() + ", if fully familiar", Width = 46, Subgroup = ProfileScoresSubgroup, Key = $"Pin:FitFam:{i + 1}", PinnedGroup = RoleFitGroupName, SubHeader = "if fam" });
            }
            if (rolePairs.Count == 2) {
                pinned.Add(new("PairRoleFit", "Avg", "Role Fit, in and out of possession averaged - if fully familiar", PlayerColumnGroup.RoleFit, PlayerColumnScale.Score20, true, 46, ProfileScoresSubgroup, PlayerColumnPhase.Combined, null, rolePairs[0].PositionKey, "Role fit averaged, if fully familiar", "Pin:FitFam:Avg", false, null, RoleFitGroupName, "if fam"));
            }
        } else {
            // With the role rating shown, each role gets the game's rating instead, forced
            // visible, and there is no average. Keys are PinnedRoleRatingKeyPrefix plus 1 or 2,
            // which ForNonCheat drops by prefix.
            for (var i = 0; i < rolePairs.Count; i++) {
                var scope = rolePairs[i];
                pinned.Add(FmRoleRatingColumn(scope.Role!) with { Header = Phase(scope), Name = $"Role Rating {PhaseName(scope)} ({scope.Role!.DisplayName})", Label = "Role rating " + PhaseName(scope).ToLowerInvariant(), VisibleByDefault = true, Width = 46, Subgroup = ProfileScoresSubgroup, Key = $"{PinnedRoleRatingKeyPrefix}{i + 1}", PinnedGroup = RoleRatingGroupName });
            }
        }
        return pinned;
    }

    /// <summary>Whether the profile scores already show what this column does: role fit and the effective CA columns.</summary>
    public static bool IsReplacedByProfileScores(PlayerColumn column) =>
        column.Group == PlayerColumnGroup.RoleFit
        || SlotNeutralKey(column.VisibilityKey) is EffectiveCaNowKey or PeakEffectiveCaNowKey or EffectiveCaKey or PeakEffectiveCaKey or PairEffectiveCaKey or PeakPairEffectiveCaKey;

    /// <summary>Whether the key is one a pinned profile score carries.</summary>
    public static bool IsProfileScoreKey(string key) => key.StartsWith("Pin:", StringComparison.Ordinal);

    /// <summary>The pinned profile score key standing for the effective CA column <paramref name="key"/>, at the position of its slot in <paramref name="scopePositions"/>; null where there is none.</summary>
    public static string? ProfileScoreKeyFor(string key, IReadOnlyList<string> scopePositions) {
        // Both arguments are required; null throws instead of returning null.
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(scopePositions);
        // The slot is whatever follows the last '#': "Pos:EffCaNow#2" is slot 2. No suffix, or a
        // suffix that is not a number, means slot 1.
        var suffix = key.LastIndexOf('#');
        var slot = suffix > 0 && int.TryParse(key.AsSpan(suffix + 1), out var parsed) ? parsed : 1;
        // The slot-free key picks the pinned family. Any key outside these six gives null.
        var family = SlotNeutralKey(key) switch {
            EffectiveCaNowKey => "Now", EffectiveCaKey => "Now fam",
            PeakEffectiveCaNowKey => "Peak", PeakEffectiveCaKey => "Peak fam",
            PairEffectiveCaKey => "Now:Avg", PeakPairEffectiveCaKey => "Peak:Avg",
            _ => null,
        };
        if (family is null) {
            return null;
        }
        // Averages don't depend on a slot: "Pos:PairEffCa" always maps to "Pin:Now:Avg", whether
        // or not an average column is pinned at the moment.
        if (family.EndsWith(":Avg", StringComparison.Ordinal)) {
            return "Pin:" + family;
        }
        // Slot n maps to the n-th scope position. With positions [CB, GK], "Pos:PeakEffCa#2" gives
        // "Pin:Peak fam:GK"; a slot past the end of the list gives null.
        return scopePositions.ElementAtOrDefault(slot - 1) is { } position ? "Pin:" + family + ":" + position : null;
    }

    /// <summary>
    /// The profile scores key <paramref name="key"/> becomes when the scope positions change from <paramref name="fromPositions"/>
    /// to <paramref name="toPositions"/>: an effective CA key follows its slot to the position now there, and an average stays
    /// while more than one position remains. Any other key comes back unchanged; null means there is nothing for it to move to.
    /// </summary>
    public static string? MoveProfileScoreKey(string key, IReadOnlyList<string> fromPositions, IReadOnlyList<string> toPositions) {
        // A null key throws. The position lists are read only for ability keys.
        ArgumentNullException.ThrowIfNull(key);
        // Keys that aren't pinned profile scores pass through unchanged.
        if (!IsProfileScoreKey(key)) {
            return key;
        }

        // Splitting on ':' keeps the space in "Pin:Now fam:CB", giving three parts. Two-part keys
        // such as "Pin:CA" and role keys such as "Pin:FitNow:1" or "Pin:Rating:1" come back
        // unchanged, since they don't follow a position.
        var parts = key.Split(':');
        if (parts.Length != 3 || parts[1] is not ("Now" or "Now fam" or "Peak" or "Peak fam")) {
            return key;
        }

        // An average survives only while the new scopes still name at least two positions.
        // Otherwise there is nothing to average, and null is returned.
        if (parts[2] == "Avg") {
            return toPositions.Count > 1 ? key : null;
        }

        // The key's position is found by its index in the old list and replaced by the position at
        // that index in the new one. From [CB, GK] to [GK], "Pin:Now:CB" becomes "Pin:Now:GK",
        // while "Pin:Now:GK" has no second slot and gives null, as does a position missing from
        // the old list.
        var slot = fromPositions.ToList().IndexOf(parts[2]);
        return slot >= 0 && toPositions.ElementAtOrDefault(slot) is { } position ? "Pin:" + parts[1] + ":" + position : null;
    }

    /// <summary>The short label a pinned profile score key is shown under, or null for any other key.</summary>
    public static string? ProfileScoreLabel(string key) {
        // Non-profile keys get no label.
        if (!IsProfileScoreKey(key)) {
            return null;
        }
        var parts = key.Split(':');
        // Two-part keys carry their own label: "Pin:CA" reads "CA".
        if (parts.Length == 2) {
            return parts[1];
        }
        // The third part becomes the suffix. "Avg" reads "avg", the role numbers 1 and 2 read "IP"
        // and "OOP", and anything else, such as a position key, stays as it is.
        var position = parts[2] switch { "Avg" => "avg", "1" => "IP", "2" => "OOP", var other => other };
        // "Pin:Now fam:CB" reads "Eff CA (fam) CB", "Pin:FitNow:1" reads "Role fit IP", and
        // "Pin:Rating:2" reads "Role rating OOP". An unknown family gives null.
        return parts[1] switch {
            "Now" => "Eff CA " + position,
            "Now fam" => "Eff CA (fam) " + position,
            "Peak" => "Peak eff CA " + position,
            "Peak fam" => "Peak eff CA (fam) " + position,
            "FitNow" => "Role fit " + position,
            "FitFam" => "Role fit (fam) " + position,
            "Rating" => "Role rating " + position,
            _ => null,
        };
    }

    /// <summary>
    /// FM27's Tactical Fit as one column, under the game's own name, scored against the saved tactic
    /// named or against a neutral one.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> TacticalFitColumns(string inPossessionRole, string outOfPossessionRole, string? tacticName = null) {
        var roles = inPossessionRole + " / " + outOfPossessionRole;
        // Without a tactic name the explanation describes the neutral tactic. With one, it names
        // the saved tactic in quotes.
        var weighting = tacticName is null
            ? "The tactic is neutral (every style setting in the middle, no instructions)"
            : "Scored against your saved tactic \"" + tacticName + "\": its style settings and team instructions";
        var explanation = weighting + ". Training is not counted and buy-in is projected from personality, "
            + "so this is the floor of what FM would show once a player has trained in it.";

        // A single visible 0-100 column keyed "TacticalFit". Its explanation quotes the weights
        // 15, 20, 50 and 15 for ability, buy-in, understanding and match info, then says training
        // isn't counted.
        return new[] {
            new PlayerColumn("TacticalFitHigh", "TF", "Tactical Fit", PlayerColumnGroup.TacticalFit, PlayerColumnScale.Score100, true, 70,
                null, PlayerColumnPhase.Combined,
                $"FM27's Tactical Effectiveness as {roles}, 0-100: 15% ability, 20% buy-in, 50% tactical "
                    + $"understanding, 15% match info. {explanation}",
                null, null, "TacticalFit"),
        };
    }

    /// <summary>
    /// The low end of the Tactical Fit range, then the same 0-100 split into the ingredients FM weights, one column each.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> TacticalFitBreakdownColumns(string inPossessionRole, string outOfPossessionRole) {
        var roles = inPossessionRole + " / " + outOfPossessionRole;
        // Five hidden 0-100 columns: the low end of the range, then ability, understanding, buy-in
        // and match info. The ability text names the two roles, and the others don't depend on
        // them.
        return new[] {
            new PlayerColumn("TacticalFitLow", "TF low", "Tactical Fit, low end", PlayerColumnGroup.TacticalFit, PlayerColumnScale.Score100, false, 75,
                null, PlayerColumnPhase.Combined,
                "The low end of FM's range: the same score with buy-in at its pessimistic end.",
                null, null, "TacticalFitLow"),
            new PlayerColumn("TacticalFitAbility", "TF abil", "Tactical Fit: player ability", PlayerColumnGroup.TacticalFit, PlayerColumnScale.Score100, false, 75,
                null, PlayerColumnPhase.Combined,
                "How much of his ability he brings as " + roles + ": his CA out of 200, times how well " + "the two roles suit him.",
                null, null, "TacticalFitAbility"),
            new PlayerColumn("TacticalFitUnderstanding", "TF und", "Tactical Fit: understanding", PlayerColumnGroup.TacticalFit, PlayerColumnScale.Score100, false, 75,
                null, PlayerColumnPhase.Combined,
                "Tactical understanding without training: his tactical ability, the roles' complexity and the match "
                    + "exposure he has built up to a neutral tactic.",
                null, null, "TacticalFitUnderstanding"),
            new PlayerColumn("TacticalFitBuyIn", "TF buy", "Tactical Fit: buy-in", PlayerColumnGroup.TacticalFit, PlayerColumnScale.Score100, false, 75,
                null, PlayerColumnPhase.Combined,
                "Buy-in as FM projects it for a player it does not manage: his loyalty and professionalism.",
                null, null, "TacticalFitBuyIn"),
            new PlayerColumn("TacticalFitNextMatch", "TF info", "Tactical Fit: match info", PlayerColumnGroup.TacticalFit, PlayerColumnScale.Score100, false, 75,
                null, PlayerColumnPhase.Combined,
                "Next match info at an average report: how much of it he takes in, from adaptability and professionalism.",
                null, null, "TacticalFitNextMatch"),
        };
    }

    /// <summary>Same column, second key: a repeated position is the same family under the slot's own key.</summary>
    private static PlayerColumn ForAddedSlot(PlayerColumn column, int slot) {
        // An empty with copies the record, so the assignments below leave the caller's column
        // untouched. Key and VisibleByDefault are assigned after construction, which needs set
        // accessors.
        var renamed = column with { };
        // Slot 2 of "Pos:Fam" becomes "Pos:Fam#2"; slot 1 would leave it as it is.
        renamed.Key = SlotKey(column.VisibilityKey, slot);
        // On an added slot, effective CA now, peak now, if familiar and familiarity start hidden,
        // so a second scope's copies don't crowd the grid. Any other column keeps its own default.
        renamed.VisibleByDefault = column.VisibleByDefault && column.VisibilityKey is not (EffectiveCaNowKey or PeakEffectiveCaNowKey or EffectiveCaKey or FamiliarityKey);
        return renamed;
    }

    /// <summary>Same column, named for its position: a repeated position adds a column rather than renaming the family.</summary>
    private static PlayerColumn NamedForPosition(PlayerColumn column, string positionKey) {
        var name = PositionDisplayName(positionKey);
        // The position key prefixes the header, e.g. "CB Eff CA". The width grows to fit it (62 +
        // 7.5 × 9 = 129.5 here) but never drops below the column's own width.
        var header = positionKey + " " + column.Header;
        // Skill columns go under a per-position standout-skills subgroup and all others under a
        // per-position ability subgroup, so two positions' families land in separate subgroups.
        return column with { Header = header, Width = Math.Max(column.Width, HeaderWidth(header)), Subgroup = column.Group == PlayerColumnGroup.MatchEngineSkills ? "Standout skills at " + name : "Ability at " + name };
    }

    /// <summary>
    /// Renames a role column on a multi-scope grid, where a bare "Role fit" header would not say
    /// which role.
    /// </summary>
    private static PlayerColumn NamedForRole(PlayerColumn column, RoleChoice role) {
        // The header is the role's short name plus "IP" or "OOP". Unlike NamedForPosition, the
        // width is replaced outright by HeaderWidth, which is at least 120.
        var header = role.Role.ShortName + " " + (role.Role.IsInPossession ? "IP" : "OOP");
        return column with { Header = header, Width = HeaderWidth(header), Label = role.DisplayName };
    }

    /// <summary>One of them depending on what this release measured for it, so a release without it still has a role fit.</summary>
    public static PlayerColumn RoleFitColumn(RoleChoice role, bool hasMatchEngineRoleFit, IReadOnlySet<string>? unscoredRoleFit = null) {
        var scored = role.Role;
        var phase = scored.IsInPossession ? PlayerColumnPhase.InPossession : PlayerColumnPhase.OutOfPossession;
        // An engine-scored role reads its fit straight from the role's match-engine property, on
        // the RoleFit scale, visible by default.
        if (UsesMatchEngineRoleFit(role, hasMatchEngineRoleFit, unscoredRoleFit)) {
            var column = MatchEngineRoleFitColumns.Column(scored.PositionKey, scored.Phase, scored.RoleId);
            return new(column, "Role fit", "Role fit: " + role.DisplayName, PlayerColumnGroup.RoleFit, PlayerColumnScale.RoleFit, true, 100, null, phase, RoleFitExplanations.MatchEngineRole, scored.PositionKey, "Role fit", RoleFitKey);
        }

        // The fallback is the attribute-group score. When the release has engine fit but this role
        // is unscored, the name carries AverageRoleNote and the unscored explanation.
        var header = hasMatchEngineRoleFit ? "Role fit: " + role.DisplayName + " (" + AverageRoleNote + ")" : "Role fit: " + role.DisplayName;
        // The reader turns the stored out-of-100 score into out-of-20 by dividing by 5.0, so 75
        // reads as 15.0. A column without a compiled reader, or a value that is not an int, reads
        // as null.
        return new(scored.Column, "Role fit", header, PlayerColumnGroup.RoleFit, PlayerColumnScale.RoleFit, true, 100, null, phase, hasMatchEngineRoleFit ? RoleFitExplanations.AttributeGroupRoleAsFitUnscored : RoleFitExplanations.AttributeGroupRoleAsFit, scored.PositionKey, "Role fit", RoleFitKey, false, row => RoleScoreReaders.TryGetValue(scored.Column, out var reader) && reader(row) is int out20 ? out20 / 5.0 : null);
    }

    /// <summary>FM's own 1-200 rating for the role, beside the 1-20 fit: the absolute number, which is what the role slider is compared against.</summary>
    public static PlayerColumn FmRoleRatingColumn(RoleChoice role) {
        var scored = role.Role;
        var phase = scored.IsInPossession ? PlayerColumnPhase.InPossession : PlayerColumnPhase.OutOfPossession;
        // Hidden by default, on the Score200 scale and keyed FmRoleRatingKey. ForScopes and
        // ProfileScoreColumns re-key it and reset its visibility per slot.
        return new(PlayerScoreColumns.FmRoleRating(scored.PositionKey, scored.Phase, scored.RoleId), "Role rating", "Role rating: " + role.DisplayName, PlayerColumnGroup.RoleFit, PlayerColumnScale.Score200, false, 110, null, phase, RoleFitExplanations.FmRoleRating, scored.PositionKey, "Role rating", FmRoleRatingKey);
    }

    /// <summary>The match-engine role fit, where it exists for this role: an average role has none, and falls back to the attribute-group score the old grid always showed.</summary>
    public static bool UsesMatchEngineRoleFit(RoleChoice role, bool hasMatchEngineRoleFit, IReadOnlySet<string>? unscoredRoleFit = null) =>
        hasMatchEngineRoleFit
        && MatchEngineRoleFitColumns.IsScoredRole(role.Role.PositionKey, role.Role.Phase, role.Role.RoleId, unscoredRoleFit);

    /// <summary>A role fit out of 20, in the scale of whichever is in effect.</summary>
    public static int RoleFitMinimumOnColumn(RoleChoice role, bool hasMatchEngineRoleFit, int minimumOutOf20, IReadOnlySet<string>? unscoredRoleFit = null) =>
        UsesMatchEngineRoleFit(role, hasMatchEngineRoleFit, unscoredRoleFit) ? minimumOutOf20 : minimumOutOf20 * 5;

    /// <summary>The engine names its own skills "ME Marking", "ME Work Rate"; the columns, the explanations and the choices all read better without.</summary>
    private static string SkillName(MatchEngineSkillDescription skill) =>
        skill.DisplayName.StartsWith("ME ", StringComparison.Ordinal)
            ? skill.DisplayName[3..]
            : skill.DisplayName;

    /// <summary>
    /// At least 100 wide; otherwise 60 plus 7.5 per character, so "Marking" gives 112.5 and a
    /// 4-letter name is raised from 90 to 100.
    /// </summary>
    private static double SkillWidth(string name) => Math.Max(100, 60 + 7.5 * name.Length);

    // ===================== catalogue ===============================================

    private static readonly bool JoinLikelihoodInScope = false;
    // Off: no squad registration columns.
    private static readonly bool EligibilityInScope = false;

    /// <summary>
    /// Assembles the base catalogue in display order: identity columns with the transfer interest
    /// answer, squad fit and reputations, the attribute groups, familiarity, the flag-gated
    /// columns, and caps and traits last. Position, role and pinned columns are not here;
    /// ForPosition, ForScopes and ProfileScoreColumns build those on demand.
    /// </summary>
    private static List<PlayerColumn> Build() {
        // The first seven arguments are property, header, name, group, scale, visible-by-default
        // and width, the same order the Attributes helper below passes them in.
        var columns = new List<PlayerColumn> {
            new("Name", "Name", "Name", PlayerColumnGroup.Identity, PlayerColumnScale.Text, true, 190),
            new("Age", "Age", "Age", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, true, 70),
            new("Nation", "Nation", "Nationality", PlayerColumnGroup.Identity, PlayerColumnScale.Text, true, 130),
            new("Club", "Club", "Club", PlayerColumnGroup.Identity, PlayerColumnScale.Text, true, 170),
            new("ClubName", "Club (full)", "Club (full name)", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 240),
            new("LoanClub", "On loan at", "On loan at (club)", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 170),
            new("PositionSummary", "Position", "Position", PlayerColumnGroup.Identity, PlayerColumnScale.Text, true, 150),
            new("Gender", "Gender", "Gender", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 110),
            new("IsNewgen", "Newgen", "Newgen", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 90, null, PlayerColumnPhase.Combined,
                "Whether the game created him during the career - a youth intake or a regen - rather than the shipped database. FM's own flag, read from the save. Only newgens get a face drawn from their appearance."),
            new("CurrentAbility", "CA", "Current ability", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 70),
            new("PotentialAbility", "PA", "Potential ability", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 70, null, PlayerColumnPhase.Combined,
                "The potential FM has settled on for him. In the shipped database a newgen's potential is a range that the game rolls when the save starts; once a save is loaded this is the rolled value, and it is the one that counts."),
            new("GrowthLeft", "Growth", "Growth left", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 95, null, PlayerColumnPhase.Combined,
                "Potential ability minus current ability - the room FM has left him to grow into. Empty when his potential is still an unrolled range, where the room is not knowable rather than zero."),
            new("GrowthLeftPercentage", "Growth %", "Growth left (%)", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 105, null, PlayerColumnPhase.Combined,
                "How much of his original growth runway is still open: growth left as a percentage of the gap between his potential and the ability he entered the database with. 100 means he has not developed since; 0 means he has reached his potential. Empty when his potential is unknown or he arrived already at it."),
            new("StartingCurrentAbility", "Start CA", "Starting current ability", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 100, null, PlayerColumnPhase.Combined,
                "His current ability when he first entered the database - the career-start value, or a newgen's first save-applied one. The baseline the growth percentage is measured against; a save apply never rewrites it."),
            new("DevelopmentScore", "Dev", "Development (personality, /20)", PlayerColumnGroup.Identity, PlayerColumnScale.Attribute, false, 95, null, PlayerColumnPhase.Combined,
                "How well his personality supports developing towards his potential, on FM's 1-20 attribute scale. A blend of the hidden attributes that drive training - professionalism, ambition, determination and the like - so a high number is a player who will get the most out of whatever potential he has."),
            new("TacticalAbility", "Tac Ab", "Tactical ability (0-100)", PlayerColumnGroup.Mental, PlayerColumnScale.Score100, false, 95, null, PlayerColumnPhase.Combined,
                "FM's Tactical Ability, 0-100: his innate ability to absorb and carry out tactical instructions, the player's own input to Tactical Understanding in FM27's Tactical Effectiveness. FM takes the middle value of Anticipation, Composure, Concentration, Decisions and Versatility (hidden) and scales it from 1-20 to 0-100, so one weak or one outstanding attribute does not move it."),
            new("Reliability", "Rel", "Reliability (0-100)", PlayerColumnGroup.Mental, PlayerColumnScale.Score100, false, 95, null, PlayerColumnPhase.Combined,
                "How reliably he plays to his attributes: Consistency 75%, Pressure 15% and Important Matches 10% (all hidden), scaled from 1-20 to 0-100. Fitted to FM27 careers: with CA and every other attribute held equal, a higher score means more player-of-the-match awards and more goals and chances created, at every ability level. Temperament, Composure and Concentration were tested and add nothing."),
            new("HeightCm", "Ht", "Height (cm)", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 95),
            new("LeftFoot", "LFt", "Left foot", PlayerColumnGroup.Identity, PlayerColumnScale.Attribute, false, 95),
            new("RightFoot", "RFt", "Right foot", PlayerColumnGroup.Identity, PlayerColumnScale.Attribute, false, 95),
            new("WageGbpPerWeek", "Wage", "Wage (£ per week)", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, true, 115, null, PlayerColumnPhase.Combined, "What he earns, per week."),
            new("AskingPriceGbp", "Price", "Asking price (£)", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, true, 125, null, PlayerColumnPhase.Combined,
                "FM's own asking price, read from the loaded save exactly as the game stores it. A player his club will not sell shows as Not available (FM stores him at £300,000,000, so he sorts and filters as that). For the few players the save holds no figure for, it is our estimate. Empty means we could not say."),
            InterestColumn(JoinInterestKind.Transfer),
        };

        // Squad fit stores a rank and shows SquadFitColumns' wording through a reader; a row
        // without a rank reads null.
        columns.Add(new("SquadFitRank", "Squad fit", "Squad Fit", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 190, null, PlayerColumnPhase.Combined,
            "How easily he would fit into your club's social groups, in FM's words: Excellent, Good or Decent Fit with the core group, Unlikely or Awkward "
                + "Core Social Group Fit when only a secondary group would have him, Peripheral when none would. It uses your squad's social groups and hierarchy "
                + "as FM last worked them out, read from the save, and FM's own rules, so it is our recomputation of FM's verdict; your own players are scored "
                + "within their group.",
            null, null, "SquadFit", false, row => row.SquadFitRank is { } rank ? SquadFitColumns.Wording(rank) : null));
        // Reputation columns are Plain scale; PlainBounds gives them a filter range of 0 to
        // 10,000.
        columns.Add(new("CurrentReputation", "Rep", "Current reputation", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 95));
        columns.Add(new("WorldReputation", "W.Rep", "World reputation", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 110));

        // Each tuple is (property, header, name). Attributes turns each into a hidden column 95
        // wide.
        var technical = new[] {
            ("Crossing", "Cro", "Crossing"), ("Dribbling", "Dri", "Dribbling"), ("Finishing", "Fin", "Finishing"),
            ("FirstTouch", "Fir", "First touch"), ("Heading", "Hea", "Heading"), ("LongShots", "Lon", "Long shots"),
            ("Marking", "Mar", "Marking"), ("Passing", "Pas", "Passing"), ("Tackling", "Tck", "Tackling"), ("Technique", "Tec", "Technique"),
        };
        // Set pieces form their own group, shown by GroupName as "Set pieces".
        var setPieces = new[] { ("Corners", "Cor", "Corners"), ("FreeKickTaking", "Fre", "Free kicks"), ("LongThrows", "Thr", "Long throws"), ("PenaltyTaking", "Pen", "Penalty taking") };
        var mental = new[] {
            ("Aggression", "Agg", "Aggression"), ("Anticipation", "Ant", "Anticipation"), ("Bravery", "Bra", "Bravery"),
            ("Composure", "Cmp", "Composure"), ("Concentration", "Cnc", "Concentration"), ("Decisions", "Dec", "Decisions"),
            ("Determination", "Det", "Determination"), ("Flair", "Fla", "Flair"), ("Leadership", "Ldr", "Leadership"),
            ("OffTheBall", "OtB", "Off the ball"), ("Positioning", "Pos", "Positioning"), ("Teamwork", "Tea", "Teamwork"),
            ("Vision", "Vis", "Vision"), ("WorkRate", "Wor", "Work rate"),
        };
        var physical = new[] { ("Acceleration", "Acc", "Acceleration"), ("Agility", "Agi", "Agility"), ("Balance", "Bal", "Balance"), ("JumpingReach", "Jum", "Jumping reach"), ("NaturalFitness", "Nat", "Natural fitness"), ("Pace", "Pac", "Pace"), ("Stamina", "Sta", "Stamina"), ("Strength", "Str", "Strength") };
        // In the pop-up, InPopupOrder puts goalkeeping straight after technical, ahead of set
        // pieces.
        var goalkeeping = new[] {
            ("AerialReach", "Aer", "Aerial reach"), ("CommandOfArea", "Cmd", "Command of area"), ("Communication", "Com", "Communication"),
            ("Eccentricity", "Ecc", "Eccentricity"), ("Handling", "Han", "Handling"), ("Kicking", "Kic", "Kicking"),
            ("OneOnOnes", "1v1", "One on ones"), ("PunchingTendency", "Pun", "Punching tendency"), ("Reflexes", "Ref", "Reflexes"),
            ("RushingOutTendency", "TRO", "Rushing out tendency"), ("Throwing", "Thw", "Throwing"),
        };
        // Hidden attributes. InjuryProneness is the only attribute row that gets an explanation.
        var hidden = new[] {
            ("Adaptability", "Ada", "Adaptability"), ("Ambition", "Amb", "Ambition"), ("Consistency", "Cns", "Consistency"),
            ("Controversy", "Ctr", "Controversy"), ("Dirtiness", "Dir", "Dirtiness"), ("ImportantMatches", "Imp", "Important matches"),
            ("InjuryProneness", "Inj", "Injury proneness"), ("Loyalty", "Loy", "Loyalty"), ("Pressure", "Pre", "Pressure"),
            ("Professionalism", "Pro", "Professionalism"), ("Sportsmanship", "Spo", "Sportsmanship"), ("Temperament", "Tem", "Temperament"),
            ("Versatility", "Ver", "Versatility"),
        };
        // One familiarity column per position: the property names the position and the header is
        // its short code.
        var positions = new[] {
            ("PosGoalkeeper", "GK", "Goalkeeper"), ("PosDefenderRight", "DR", "Defender (right)"), ("PosDefenderCentre", "DC", "Defender (centre)"),
            ("PosDefenderLeft", "DL", "Defender (left)"), ("PosWingBackRight", "WBR", "Wing back (right)"), ("PosWingBackLeft", "WBL", "Wing back (left)"),
            ("PosDefensiveMidfielder", "DM", "Defensive midfielder"), ("PosMidfielderRight", "MR", "Midfielder (right)"), ("PosMidfielderCentre", "MC", "Midfielder (centre)"),
            ("PosMidfielderLeft", "ML", "Midfielder (left)"), ("PosAttackingMidfielderRight", "AMR", "Attacking midfielder (right)"), ("PosAttackingMidfielderCentre", "AMC", "Attacking midfielder (centre)"),
            ("PosAttackingMidfielderLeft", "AML", "Attacking midfielder (left)"), ("PosStriker", "ST", "Striker"),
        };

        // Catalogue order of the attribute groups is technical, set pieces, mental, physical,
        // goalkeeping, hidden, then familiarity. InPopupOrder re-sorts only the pop-up's subgroups
        // and leaves this order alone.
        Attributes(technical, PlayerColumnGroup.Technical, PlayerColumnScale.Attribute, false);
        Attributes(setPieces, PlayerColumnGroup.SetPieces, PlayerColumnScale.Attribute, false);
        Attributes(mental, PlayerColumnGroup.Mental, PlayerColumnScale.Attribute, false);
        Attributes(physical, PlayerColumnGroup.Physical, PlayerColumnScale.Attribute, false);
        Attributes(goalkeeping, PlayerColumnGroup.Goalkeeping, PlayerColumnScale.Attribute, false);
        Attributes(hidden, PlayerColumnGroup.Hidden, PlayerColumnScale.Attribute, false);
        // Familiarity has its own scale, which FilterBounds bounds at 0 to 20 like an attribute.
        // SectionOf draws the Positions group in its own block.
        Attributes(positions, PlayerColumnGroup.Positions, PlayerColumnScale.Familiarity, false);

        // Detail columns on the interest answer, added only with the flag on. SectionOf draws
        // their group in the Identity block.
        if (JoinLikelihoodInScope) {
            columns.Add(new("JoinLikelihoodPercent", "Join", "FM's interest (%)", PlayerColumnGroup.JoinLikelihood, PlayerColumnScale.Score100, false, 95, null, PlayerColumnPhase.Combined,
                "FM's own stored value as a percentage, only where the save holds one. Empty for every estimate, which never carries a number."));
            columns.Add(new("JoinLikelihoodConfidence", "Conf", "Interest confidence", PlayerColumnGroup.JoinLikelihood, PlayerColumnScale.Text, false, 90, null, PlayerColumnPhase.Combined,
                "High for FM's own value and for a disqualifier. For an estimate, how many of the three rules had an input."));
            columns.Add(new("JoinLikelihoodGate", "Gate", "Disqualifier (key)", PlayerColumnGroup.JoinLikelihood, PlayerColumnScale.Text, false, 150, null, PlayerColumnPhase.Combined,
                "The stable name of the disqualifier that fired, behind 'Ruled out'."));
            columns.Add(new("JoinLikelihoodClub", "Vs club", "Scored against", PlayerColumnGroup.JoinLikelihood, PlayerColumnScale.Text, false, 130, null, PlayerColumnPhase.Combined,
                "Which club the likelihood is measured against. On a career with more than one manager this is the first manager's club, not necessarily yours."));
        }
        // Added only when the release carries work permits. The reader turns the stored status
        // into display text.
        if (WorkPermitInScope) {
            columns.Add(new("WorkPermitStatus", "Permit (est.)", "Work permit (estimate)", PlayerColumnGroup.Eligibility, PlayerColumnScale.Text, false, 140, null, PlayerColumnPhase.Combined,
                "Whether he would get a work permit for the nation of the club the loaded save manages. Our estimate, not FM's own verdict. It follows FM's "
                    + "points system over FM's own record of his matches, his club's results and his internationals. FM's answer has no middle: "
                    + "\"Will get a permit\" and \"Won't get a permit\" are the ones we are sure of, \"Likely\" passes him narrowly and \"Long shot\" fails him on "
                    + "what we can see. Against FM's Work Permit Chance filter it agreed on about 24 players in 25 (96 %): least reliable for players aged 18 to "
                    + "20. \"Not needed\" and \"No permit system\" come straight from FM's rule files. Check FM's own screen before you bid. 'No permit system' "
                    + "means that country runs none, which is NOT the same as no restriction. 'Unknown' means something the verdict needs is missing.", null, null, null, false,
                row => IxreVia.Contracts.WorkPermitColumns.Display(row.WorkPermitStatus)));
        }
        // Registration columns behind their own flag. GroupName names their group by combining
        // this flag with the work-permit one.
        if (EligibilityInScope) {
            columns.Add(new("RegistrationStatus", "Registration", "Squad registration", PlayerColumnGroup.Eligibility, PlayerColumnScale.Text, false, 130, null, PlayerColumnPhase.Combined,
                "Whether the club could name him in its squad. 'Blocked' is an absolute ban and is exact. 'Consumes slot' means a quota exists and he counts "
                    + "against it - it is NOT a refusal, and whether a place is free depends on who else is registered."));
            columns.Add(new("RegistrationReason", "Registration note", "Why the registration verdict", PlayerColumnGroup.Eligibility, PlayerColumnScale.Text, false, 320, null, PlayerColumnPhase.Combined,
                "The squad rule that decided it, named, with its limit."));
            columns.Add(new("RegistrationCompetition", "Registration vs", "Registration measured against", PlayerColumnGroup.Eligibility, PlayerColumnScale.Text, false, 150, null, PlayerColumnPhase.Combined,
                "The competition whose squad rules the verdict is about."));
        }

        // Plain scale with no PlainBounds entry, so its filter range falls to the 0 to 200
        // default.
        columns.Add(new("InternationalCaps", "Caps", "International caps", PlayerColumnGroup.Identity, PlayerColumnScale.Plain, false, 70, null, PlayerColumnPhase.Combined,
            "Senior international appearances, as a LIFETIME total. Empty means this database could not read the field for him, not that he has none."));
        // A text column with its own identity filter, listed in IdentityFilterProperties.
        columns.Add(new("Traits", "Traits", "Traits", PlayerColumnGroup.Identity, PlayerColumnScale.Text, false, 280));
        // The return comes before the local function below, which C# allows since a local function
        // may be declared anywhere in its method.
        return columns;

        // Adds one hidden-or-visible, 95-wide, combined-phase column per tuple, appending to
        // Build's columns list.
        void Attributes((string Key, string Header, string Name)[] source, PlayerColumnGroup group, PlayerColumnScale scale, bool visible) {
            foreach (var (property, header, name) in source) {
                // Only injury proneness gets an explanation; every other attribute passes null.
                columns.Add(new(property, header, name, group, scale, visible, 95, null, PlayerColumnPhase.Combined,
                    property == "InjuryProneness" ? InjuryPronenessExplanation : null));
            }
        }
    }

    /// <summary>
    /// Linear search over the score catalogue's positions. An unknown key comes back as itself.
    /// </summary>
    public static string PositionDisplayName(string key) => PlayerScoreColumns.Positions.FirstOrDefault(position => position.Key == key)?.DisplayName ?? key;

    /// <summary>
    /// At least 120 wide; otherwise 62 plus 7.5 per character, so "CB Eff CA" (9 characters) gives
    /// 129.5.
    /// </summary>
    private static double HeaderWidth(string header) => Math.Max(120, 62 + 7.5 * header.Length);

    /// <summary>
    /// Static initializers run in textual order. The readonly flags Build reads are declared above
    /// this line, and every list that filters All is declared below it. Moving such a field below a
    /// member that reads it during initialization would leave it at its default value.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> All { get; } = Build();

    /// <summary>FM's 0-20 columns - attributes and familiarities - by name.</summary>
    public static IReadOnlyList<PlayerColumn> Filterable { get; } =
        [.. All.Where(c => c.Scale is PlayerColumnScale.Attribute or PlayerColumnScale.Familiarity).OrderBy(c => c.Name, StringComparer.Ordinal)];

    // The identity columns with a filter of their own.
    private static readonly string[] IdentityFilterProperties = ["Name", "Club", "PositionSummary", "Nation", "Gender", "IsNewgen", "Traits", "Age", "HeightCm", "CurrentAbility", "PotentialAbility", "WageGbpPerWeek", "AskingPriceGbp", "JoinLikelihoodBand", "SquadFitRank", "WorkPermitStatus", "CurrentReputation", "WorldReputation"];

    /// <summary>
    /// Built in IdentityFilterProperties' order. A property with no catalogue column, such as the
    /// work permit status while its flag is off, is dropped by OfType instead of leaving a null.
    /// </summary>
    public static IReadOnlyList<PlayerColumn> IdentityFilterable { get; } =
        [.. IdentityFilterProperties.Select(property => All.FirstOrDefault(column => column.Property == property)).OfType<PlayerColumn>()];

    /// <summary>The plain and 0-100 columns outside the identity filters, in the catalogue's own order. Their ranges come from <see cref="FilterBounds"/>.</summary>
    private static IReadOnlyList<PlayerColumn> PlainFilterable { get; } = [.. All.Where(c => c.Scale is PlayerColumnScale.Score100 or PlayerColumnScale.Plain).Where(c => !IdentityFilterProperties.Contains(c.Property, StringComparer.Ordinal))];

    /// <summary>Column keys that answer to a filter of their own rather than to a "score at least X" card.</summary>
    private static readonly HashSet<string> DedicatedFilterKeys = new(StringComparer.Ordinal) { RoleFitKey };

    /// <summary>The attribute subgroups in pop-up order.</summary>
    private static readonly PlayerColumnGroup[] AttributeRowOrder = [
        PlayerColumnGroup.Technical, PlayerColumnGroup.Goalkeeping, PlayerColumnGroup.SetPieces,
        PlayerColumnGroup.Mental, PlayerColumnGroup.Physical, PlayerColumnGroup.Hidden,
    ];

    /// <summary>Both phases, in possession first.</summary>
    public static IReadOnlyList<PlayerColumnPhase> Phases { get; } = [PlayerColumnPhase.InPossession, PlayerColumnPhase.OutOfPossession];

    /// <summary>The catalogue's columns whose property FM's own game shows, with development as bands.</summary>
    public static IReadOnlyList<PlayerColumn> NonCheatNeutral { get; } = [.. All.Where(c => IxreVia.Contracts.NonCheat.ShowsPlayerProperty(c.Property)).Select(Banded)];

    /// <summary>A compiled reader per role score column.</summary>
    private static readonly Dictionary<string, Func<IxreVia.Contracts.PlayerRow, object?>> RoleScoreReaders =
        IxreVia.Contracts.PlayerScoreColumns.Roles
            .Select(r => r.Column)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(column => column, CompileReader, StringComparer.Ordinal);

    /// <summary>
    /// Builds row =&gt; (object)row.&lt;property&gt; once and compiles it; value-type properties
    /// are boxed. A name PlayerRow lacks makes Expression.Property throw, and since
    /// RoleScoreReaders calls this during static initialization, that would fail the type's
    /// initializer.
    /// </summary>
    private static Func<PlayerRow, object?> CompileReader(string property) {
        var row = System.Linq.Expressions.Expression.Parameter(typeof(PlayerRow), "row");
        return System.Linq.Expressions.Expression.Lambda<Func<PlayerRow, object?>>(
            System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Property(row, property), typeof(object)),
            row).Compile();
    }

    /// <summary>A role at a position, offered as a choice.</summary>
    public sealed record RoleChoice(PlayerScoreColumns.ScoredPositionRole Role) {
        /// <summary>
        /// The role's score-column property is its identity, and ForScopes dedupes roles by it.
        /// </summary>
        public string Id => Role.Column;

        /// <summary>The id under the name the role pickers bind to.</summary>
        public string Key => Id;
        /// <summary>
        /// Role name plus phase in words, so the same role in both phases reads differently in
        /// pickers and headers.
        /// </summary>
        public string DisplayName => Role.DisplayName + " (" + (Role.IsInPossession ? "in possession" : "out of possession") + ")";
    }

    /// <summary>The explanations the match-engine ability columns carry.</summary>
    public static class MatchEngineExplanations {
        /// <summary>Said on the ability columns: the value they show is taken at his best familiar position, nowhere else.</summary>
        private const string AtBestPosition = " Taken at his best familiar position.";

        /// <summary>
        /// The same wording is written out inline for the internal raw impact column in
        /// ForPosition. The two are separate strings, so editing one leaves the other unchanged.
        /// </summary>
        public const string Raw =
            "What his attributes are worth to the match engine in this position, out of 100, as if he had learned it. "
            + "Not a role fit: it weights what actually decides matches, so a technically superb but slow playmaker can "
            + "score well as a role and poorly here. The ingredient effective CA if fully familiar is mapped from.";

        /// <summary>
        /// Matches the inline text on ForPosition's internal "Impact now" column; as with Raw, the
        /// two copies change separately.
        /// </summary>
        public const string Adjusted =
            "The raw impact score scaled by how well he knows the position, so it is what he could deliver "
            + "there today rather than what his attributes would be worth if he learned it. The ingredient "
            + "effective CA (now) is mapped from.";

        /// <summary>
        /// Efficiency is scaled so 50 is typical for his ability: a measure of build, not of level.
        /// </summary>
        public const string Efficiency =
            "Whether his ability is spent on the attributes the match engine rewards. 50 is the typical player of "
            + "his ability, 75 is unusually well built, 90 is an extreme specialist. It says nothing about how good "
            + "he is - a modest player can score 80, and a great one 40.";

        /// <summary>
        /// The general effective CA wording. The now and if-familiar variants below are the ones
        /// ForPosition's columns use in substance.
        /// </summary>
        public const string EffectiveCa =
            "The ability a typical player in this position would need to be this good. Read it against his actual ability: a 145 that "
            + "plays like a 170 has his ability in the attributes that matter, and the reverse means it is not.";

        /// <summary>What he is worth at the position today, familiarity counted.</summary>
        public const string EffectiveCaNow =
            "What he is worth at this position today, in CA units: the current ability a typical "
            + "player of the position needs to deliver what he delivers here now, familiarity "
            + "included. Read it beside his CA. \"Uncalibrated\" means the position has too few "
            + "players in this career to say - never a guess from the raw score.";

        /// <summary>The familiar half of the pair: what his attributes would be worth here as a natural.</summary>
        public const string EffectiveCaFamiliar =
            "The same figure once he has fully learned the position: what his attributes would be "
            + "worth here as a natural. The gap to the \"now\" column is what retraining him would "
            + "be worth. Equal to the now column where he is already natural there.";

        /// <summary>The note centre-back columns carry: their rating leaves aerial duels out.</summary>
        public const string CentreBackNoAerialDuels =
            "Centre backs are no longer rated on aerial duels. The number of headers a defender wins "
            + "turned out to say more about how often his team is exposed to crosses than about how "
            + "good he is, so the rating uses the parts of defending that held steady and heading is "
            + "reported separately as Aerial dominance. Centre-back ratings from before 21 November "
            + "2026 are not directly comparable with these.";

        /// <summary>
        /// Peak-now: the same projection read at his peak, with familiarity as it is today. Stored
        /// beside the current figure, never replacing it.
        /// </summary>
        public const string PeakEffectiveCaNow =
            "Effective CA at his peak: what his attributes are projected to be worth at this position "
            + "once he has developed as far as he is going to, with his familiarity as it is today. "
            + "Read it beside Eff CA the way you read PA beside CA. Blank where there is no projection "
            + "of him (the pass).";

        /// <summary>The peak counterpart to <see cref="EffectiveCaFamiliar"/>.</summary>
        public const string PeakEffectiveCaFamiliar =
            "Peak effective CA once he has also fully learned the position: what retraining him would "
            + "be worth at his peak. Blank where there is no projection of him (the pass).";

        /// <summary>
        /// Same wording as the inline vs CA explanation in ForPosition, including the keeper
        /// caveat.
        /// </summary>
        public const string VsCa =
            "Effective CA if fully familiar, less his actual CA. Positive means his ability is in the attributes the match engine "
            + "rewards at this position; negative means ability is tied up in things it barely uses here. "
            + "Familiarity is left out on purpose - the familiarity column says that - so this is about his build, not his training. For "
            + "keepers the margin over CA is small - shot-stopping barely repeats season to season - so read a keeper's figure as a lean, not a verdict.";

        /// <summary>
        /// Matches the inline text ForPosition gives the value rank column, including the note on
        /// projected attributes.
        /// </summary>
        public const string ValueRank =
            "Where he ranks, 0-100, among the players who play this position for producing more than his price "
            + "tag predicts: his raw impact here beyond what reputation, age and ability together buy on the "
            + "market. The top of this list is players who out-produce what they cost. On the ten-season panel "
            + "this was the strongest cheap-performer signal measured. With projected attributes on (the "
            + "Backroom pass), it ranks his impact at his projected peak against today's price instead: who to "
            + "buy before the rise.";

        /// <summary>Where this sits among everyone FM rates competent or better in the position.</summary>
        public const string AbilityPercentile = "Where his impact score ranks among everyone FM rates competent or better in the position. 99 puts him in the top 1% of them.";

        /// <summary>
        /// Read beside AbilityPercentile: the same population, ranked on efficiency instead of
        /// impact.
        /// </summary>
        public const string EfficiencyPercentile = "Where his efficiency ranks among those same players - how rare a build this is, rather than how good he is.";

        /// <summary>
        /// The best value over positions he can play now, never a mean across positions.
        /// </summary>
        public const string Ability =
            "His best impact score at a position he can play now. The highest of the adjusted position scores, never an average, so "
            + "a specialist is not punished for the eight positions he does not play.";

        /// <summary>
        /// The learned-or-not counterpart of Ability.
        /// </summary>
        public const string AbilityRaw =
            "His best impact score at any position, learned or not - what his attributes are worth wherever they suit him best.";

        /// <summary>
        /// The position behind Ability.
        /// </summary>
        public const string BestFamiliarPosition =
            "The position he can play now with the highest impact score.";

        /// <summary>
        /// The position behind AbilityRaw.
        /// </summary>
        public const string BestPosition =
            "The position his attributes suit best, learned or not.";

        /// <summary>
        /// Appends AtBestPosition, so Overall(Ability) ends with " Taken at his best familiar
        /// position."
        /// </summary>
        public static string Overall(string explanation) => explanation + AtBestPosition;

        /// <summary>
        /// The ability gap without the position note; CaDelta adds it.
        /// </summary>
        public const string AbilityGap = "Effective CA less actual CA. Positive means his attributes are worth more than they cost him; negative means ability is tied up in things the match engine barely uses.";

        /// <summary>
        /// A constant concatenation evaluated at compile time: AbilityGap followed by the
        /// best-position sentence.
        /// </summary>
        public const string CaDelta = AbilityGap + AtBestPosition;

        /// <summary>
        /// Same wording as the familiarity column's inline explanation in ForPosition; the
        /// percentages are the shares of impact kept at each familiarity level.
        /// </summary>
        public const string Familiarity =
            "FM's own 1-20 rating for how well he knows the position, and what it does to the impact score: a natural keeps all of it, an accomplished player 96%, competent 90%, unconvincing 82%, and a position he has never played 60%.";

        /// <summary>
        /// The negative half of the gap; BonusCa holds the positive half.
        /// </summary>
        public const string WastedCa = "The negative half of the ability gap on its own: ability invested in attributes the match engine rewards little. Taken at his best familiar position.";

        /// <summary>
        /// The positive half; together with WastedCa it splits the gap in two.
        /// </summary>
        public const string BonusCa = "The positive half of the ability gap on its own: ability that buys more match-engine value than it usually does. Taken at his best familiar position.";

        /// <summary>
        /// The points value rank ranks; same wording as the internal surplus column in ForPosition.
        /// </summary>
        public const string MarketSurplus =
            "Match-engine score at this position beyond what reputation, age and ability together predict, in "
            + "score points - the number the value rank ranks. Positive means he produces more than players "
            + "priced like him.";

        /// <summary>
        /// The percentile of MarketSurplus. Unlike ValueRank's wording, it is taken at his best
        /// familiar position.
        /// </summary>
        public const string MarketSurplusPercentile =
            "Where his market surplus ranks among players of his position, 0-100. The top of this list is "
            + "players who out-produce their price tag. Taken at his best familiar position.";
    }

    /// <summary>The explanations the standout-skill columns carry.</summary>
    internal static class MatchEngineSkillExplanations {
        /// <summary>
        /// Same wording as the band column's inline explanation in ForPosition, before the skill
        /// tooltip is appended there.
        /// </summary>
        public const string Band =
            "How unusually good he is at this for a player of his level who plays this position: Elite is the top 5% of them, "
            + "Strong the top 20%, Average the middle, Below the bottom 20% and Poor the bottom 5%. Measured at the chosen position "
            + "against players FM rates competent or better there. Blank where the skill is not measured for this position.";

        /// <summary>
        /// Same wording as the inline "Abs pos" column explanation.
        /// </summary>
        public const string Position =
            "The position the absolute skill scores were measured at - his best suited position. An absolute score only means "
            + "something paired with a position, so it is stored beside them.";

        /// <summary>
        /// Same wording as the inline absolute-score explanation, which adds the skill tooltip
        /// after it.
        /// </summary>
        public const string Raw =
            "The absolute score out of 100, before any comparison with his ability - so it answers \"who is the best header of the "
            + "ball on this list\" rather than \"who is unusually good in the air for his level\". Measured at his best suited position, "
            + "not the chosen one. It rises with overall ability, so a shortlist is usually better ranked on the band.";

        /// <summary>
        /// Same wording as the inline percentile-face explanation, before the skill tooltip.
        /// </summary>
        public const string Percentile =
            "The number behind the band: where his surplus on this skill ranks against everyone who plays the chosen position, 0-100.";
    }

    /// <summary>
    /// The explanations the role columns carry: how well he suits a role, and FM's own rating of him at it.
    /// </summary>
    internal static class RoleFitExplanations {
        /// <summary>
        /// Given by RoleFitColumn and ForPosition to engine-scored fits: 10 is the position's
        /// typical shape for the role, 13 one standard deviation towards it.
        /// </summary>
        public const string MatchEngineRole =
            "How far his match-engine skill shape points where this role's attribute groups point, relative to the other "
            + "roles at the position, out of 20. 10 is the position's typical shape for the role, 13 a standard "
            + "deviation towards it. It carries no ability and no familiarity - both are in effective CA - so it says "
            + "which role suits him, not how good he is.";

        /// <summary>
        /// What an older career still shows where its match-engine fit has not been written: the attribute-group score,
        /// rescaled onto 20.
        /// </summary>
        public const string AttributeGroupRoleAsFit =
            "How closely his attributes match FM's own definition of this role, rescaled onto 20 from the attribute-group "
            + "score. Shown because this career was built before the match-engine role fit existed; rebuild it to get "
            + "the match-engine figure.";

        /// <summary>
        /// Used by RoleFitColumn when the release has engine fit but the role is unscored, paired
        /// with AverageRoleNote in the column name.
        /// </summary>
        public const string AttributeGroupRoleAsFitUnscored =
            "How closely his attributes match FM's own definition of this role, rescaled onto 20 from the attribute-group "
            + "score. This is an average role: what it asks for cannot be told from the position's average mix, so "
            + "the match engine has no fit for it and the best fit is simply the best player at the position - rank "
            + "by Effective CA.";

        /// <summary>FM's own 1-200 role rating for the same role the fit is.</summary>
        public const string FmRoleRating =
            "FM's own role rating for this role, 1-200: a weighted average of the attributes FM27 lists for this role (key attributes count "
            + "16, preferable 4, and attributes the role wants low 3), less a penalty for how well he knows the position. It is the number "
            + "behind FM's Role Suitability in Tactical Effectiveness. It mixes how good he is with how well he suits the role, so it mostly "
            + "follows his ability; Role fit is the shape alone. Worked out from the 1-20 attributes, so it can be a few points off FM's own. "
            + "FM27 files only.";

        /// <summary>
        /// Carried by the attribute-group role score columns that ForPosition adds under internals,
        /// out of 100.
        /// </summary>
        public const string AttributeGroupRole =
            "The old attribute-group role score, out of 100: how closely his attributes match FM's own definition of this role, "
            + "scaled by how well he knows the position. Kept for one release so the match-engine role fit can be read against "
            + "FM's in-game reading; not an ingredient of anything on the default grid.";

        /// <summary>
        /// The average of the best in-possession and best out-of-possession role scores.
        /// </summary>
        public const string Combined =
            "How well his attributes match FM's own role definitions for this position, out of 100: the average of his best "
            + "in-possession role score and his best out-of-possession role score. Scaled by how well he knows the position. A "
            + "fit to the textbook, not a measure of what wins matches - see effective CA for that.";

        /// <summary>
        /// One role's attribute match, out of 100, scaled by familiarity.
        /// </summary>
        public const string Role =
            "How closely his attributes match this one role's definition, out of 100, scaled by how well he knows the position.";
    }
}
