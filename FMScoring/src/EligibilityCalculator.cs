/*
 * Scores a player's work-permit and registration chances at one club from rules held in a DuckDB
 * database. The static For factory builds a calculator and loads all its state once: first the
 * permit rules (currency catalogue, world ranks, scheme-21 nations and the division's or nation's
 * permit block), then the registration rules (competition name, fixture-rule binding, squad rules
 * and signing caps). Permit and Registration only read that state afterwards. Permit runs the
 * exemption gate and, for a player it does not clear, dispatches on the loaded rule's scheme to a
 * wage test or a points estimate. Registration checks, in order, a load-time blocker, signing
 * caps, bans, unmodelled bans and quotas.
 */
using System.Data.Common;
using DuckDB.NET.Data;
using FMDatabase;
using FMDatabase.EllaDex;
using FMPlayerDb;

namespace FMScoring;

/// <summary>
/// Scores each player's odds of registering or obtaining a permit at one club, from the squad
/// selection, per-player registration and work-permit rules read from a database.
/// </summary>
/// <remarks>
/// Everything here is computed from rules read from a database, not asked of FM, and each permit
/// outcome states its basis. A nation this database carries no rules for is not a failure: the
/// outcome is <c>Unknown</c> with the reason, because an absent rule is not known to mean
/// "unrestricted".
///
/// A ban the database cannot characterise is unknown rather than a verdict. Work permits for a new
/// signing are scored against the <c>wopm</c> rules.
/// </remarks>
public sealed partial class EligibilityCalculator
{
    /// <summary>
    /// Shared lookups for nation names, second and settled nationalities and the treatment lists;
    /// both the permit gate and the foreign and non-EU tests read it.
    /// </summary>
    private readonly EligibilityReference _reference;
    /// <summary>
    /// Null when the club's nation is unknown. The nation permit block is then never read, and
    /// registration stops with a blocker.
    /// </summary>
    private readonly int? _clubNationId;
    /// <summary>
    /// Feeds the exemption gate, the non-EU and over-23 tests and the points estimate; a null date
    /// makes IsNonEuropeanUnion and IsOver23 return false.
    /// </summary>
    private readonly DateOnly? _gameDate;

    /// <summary>
    /// Basis shown on the outcomes decided by the exemption gate and on the no-permit-rules outcome
    /// in Score.
    /// </summary>
    private const string ExemptionBasis =
        "Exemption gate (second nationality, settled status, treaty lists)";

    // FM's work-permit schemes: 1 (weekly wage), 21 (post-Brexit points) and 24 (weekly wage or
    // amateur contract).
    private const int WeeklyWageScheme = 1;
    /// <summary>
    /// Scheme 24 lets a contract type of 2 pass without the wage test; scheme 1 halves its minimum
    /// for contract type 0.
    /// </summary>
    private const int WeeklyWageOrAmateurScheme = 24;
    /// <summary>
    /// The only scheme routed to PostBrexitPoints. ReadSchemeNations also uses it to build the set
    /// for choosing the cap country.
    /// </summary>
    private const int UkPostBrexitPointsScheme = 21;

    /// <summary>
    /// Rule tag filtered on when reading a block's new-signing rule and the scheme-21 nations.
    /// </summary>
    private const string WorkPermitTag = "wopm";
    /// <summary>
    /// Only signing caps whose TypeId equals this value are checked in Registration; caps of every
    /// other type are loaded but not consulted.
    /// </summary>
    private const int NonEuropeanUnionCapType = 6;

    // permit_rules
    private bool _hasPermitRules;

    /// <summary>
    /// Null both when the block is not configured and when a configured block has no matching
    /// non-staff rule; Score reports the second case as "Needs permit".
    /// </summary>
    private PermitRule? _signingRule;

    /// <summary>
    /// Stays at its default value when no division block is configured and the club's nation is
    /// unknown.
    /// </summary>
    private PermitBlockState _permitState;

    // squad_selection_rules, per-player restrictions, and max_player_rules, the per-club caps that
    // decide how many of each kind a club may have registered.
    private bool _hasRegistrationRules;
    /// <summary>
    /// Once set, Registration returns "Unknown" with this text and skips every rule. Only the first
    /// blocker met during loading is kept, because each branch returns.
    /// </summary>
    private string? _registrationBlocker;

    /// <summary>FM's currency catalogue, for valuing a wage minimum authored in another currency.</summary>
    private IReadOnlyDictionary<int, Currency> _currencies = new Dictionary<int, Currency>();

    /// <summary>FM's own world ranking per nation id, for scheme 21.</summary>
    private IReadOnlyDictionary<int, int> _worldRanks = new Dictionary<int, int>();

    /// <summary>The nations whose new-signing permit rule is scheme 21.</summary>
    private HashSet<int> _sameSchemeNations = new();

    /// <summary>
    /// Holds only rules whose type can block a signing, in database Id order; Registration relies
    /// on that order to pick the first ban.
    /// </summary>
    private IReadOnlyList<SquadSelectionRule> _registrationRules = [];
    /// <summary>
    /// Nation-scope caps tied to this club's competition.
    /// </summary>
    private IReadOnlyList<MaxPlayerRule> _signingCaps = [];

    /// <summary>
    /// Private so that every instance goes through For, which loads the rules before the instance
    /// is handed out.
    /// </summary>
    private EligibilityCalculator(EligibilityReference reference, int? clubNationId, DateOnly? gameDate,
        string? nationName)
    {
        _reference = reference;
        _clubNationId = clubNationId;
        _gameDate = gameDate;
        NationName = nationName;
    }

    /// <summary>The club's nation, where the database names it.</summary>
    public string? NationName { get; }

    /// <summary>The division's name, where the database carries one - used to word the registration explanations.</summary>
    public string? CompetitionName { get; private set; }

    /// <summary>Loads the club's nation's rules from <paramref name="connection"/>, and scores against <paramref name="reference"/>.</summary>
    public static EligibilityCalculator For(DuckDBConnection connection, EligibilityReference reference,
        int? clubNationId, long? divisionId, DateOnly? gameDate)
    {
        // Both arguments are checked before anything is built or queried.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(reference);

        // The nation name is resolved here, so permit wording can use it without looking it up
        // again.
        var calculator = new EligibilityCalculator(reference, clubNationId, gameDate,
            clubNationId is int nation ? reference.NationName(nation) : null);
        // Permit rules load before registration rules; the two loads set separate fields and do
        // not depend on each other.
        calculator.LoadPermitRules(connection, divisionId);
        calculator.LoadRegistrationRules(connection, divisionId);
        return calculator;
    }

    /// <summary>Scores one player's chance of FM's work permit at this calculator's club.</summary>
    public PermitOutcome Permit(EligibilitySubject subject)
    {
        // The same gate is evaluated again by IsForeign, so permit and registration agree on who
        // counts as foreign.
        var verdict = WorkPermitExemptionGate.Evaluate(
            new PermitPlayer(subject.NationId, _reference.SecondNationsOf(subject.UniqueId),
                _reference.SettledNationsOf(subject.UniqueId)),
            _clubNationId, _gameDate, _reference.Treatments);

        // Exempt and Unknown end here; any other status falls through to Score.
        switch (verdict.Status)
        {
            // The reason may gain a suffix naming the nation the exemption went through, when that
            // nation differs from his primary one.
            case PermitExemption.Exempt:
                return new PermitOutcome("Not needed",
                    $"No permit needed: {verdict.Reason}{Through(verdict.ThroughNationId, subject.NationId)}.",
                    ExemptionBasis);
            case PermitExemption.Unknown:
                // The gate's reason is reused as the sentence, capitalised and closed with a full
                // stop.
                return new PermitOutcome("Unknown", Capitalise(verdict.Reason) + ".", ExemptionBasis);
        }

        // The gate verdict is passed on, but Score decides only from the loaded rules and the
        // subject.
        return Score(subject, verdict);
    }

    /// <summary>
    /// Returns " (through X)" only when the gate names a nation other than his primary one and that
    /// nation has a non-empty name; otherwise returns an empty string.
    /// </summary>
    private string Through(int? throughNationId, int? primaryNationId)
    {
        // A null through-nation, or one equal to his primary nation, adds nothing. A null primary
        // never equals an int, so a through-nation then always counts as different.
        if (throughNationId is not int through || through == primaryNationId)
            return "";

        string name = _reference.NationName(through);
        // An unnamed nation is left out instead of printing an empty "(through )".
        return name.Length == 0 ? "" : $" (through {name})";
    }

    /// <summary>
    /// An empty string is returned unchanged, so text[0] is never read on empty input.
    /// </summary>
    private static string Capitalise(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The nations whose new-signing permit rule is scheme 21, FM's UK points system.</summary>
    public IReadOnlySet<int> SchemeNations => _sameSchemeNations;

    /// <summary>
    /// When permit_rules holds no rows at all, the currency, rank and scheme-nation lookups are
    /// skipped and stay empty, and Score returns "Unknown" for every foreign player.
    /// </summary>
    private void LoadPermitRules(DuckDBConnection connection, long? divisionId)
    {
        _hasPermitRules = CountRows(connection, "permit_rules") > 0;
        if (!_hasPermitRules)
            return;

        _currencies = ReadCurrencies(connection);
        _worldRanks = ReadWorldRanks(connection);
        // Loaded from every nation's rules, not just the club's, because the cap country may be
        // any scheme-21 nation.
        _sameSchemeNations = ReadSchemeNations(connection, UkPostBrexitPointsScheme);

        // The division's block is used where it carries rules; otherwise the nation's. A division
        // block present and empty falls through like an absent one.
        if (divisionId is long division)
        {
            // For example, a division block stored as "empty" gives Empty here, is not taken, and
            // the nation's block is read instead.
            var (dState, dRule) = ReadBlock(connection, "competition", division);
            if (dState == PermitBlockState.Configured)
            {
                _permitState = dState;
                _signingRule = dRule;
                return;
            }
        }

        // Reached only when no division block was configured; the nation's state is taken as it
        // is, whether Absent, Empty or Configured.
        if (_clubNationId is int nation)
        {
            var (state, rule) = ReadBlock(connection, "nation", nation);
            _permitState = state;
            _signingRule = rule;
        }
    }

    /// <summary>
    /// Takes its checks in order: no permit data at all, an absent block, an empty block, a missing
    /// new-signing rule, and then the scheme. Each check returns before the next one runs.
    /// </summary>
    private PermitOutcome Score(EligibilitySubject subject, PermitExemptionVerdict gate)
    {
        // Fallback wording when the database has no name for the club's nation.
        string where = NationName ?? "the club's nation";

        if (!_hasPermitRules)
            return new PermitOutcome("Unknown",
                $"Foreign to {where}, and this database carries no permit rules, so whether " +
                "he would qualify cannot be said.",
                ExemptionBasis);

        switch (_permitState)
        {
            case PermitBlockState.Absent:
                return new PermitOutcome("Unknown",
                    $"Foreign to {where}, which declares no permit rules at all, so whether one " +
                    "is needed cannot be said.",
                    "FM carries no permit block for this nation");
            // An empty block is a definite answer, "No permit system", unlike an absent one, which
            // leaves the outcome unknown.
            case PermitBlockState.Empty:
                return new PermitOutcome("No permit system",
                    $"{where} runs no work-permit system. Its restriction on foreign players " +
                    "is registration instead - see the registration column.",
                    "FM declares the permit block and leaves it empty");
        }

        if (_signingRule is not { } rule)
            return new PermitOutcome("Needs permit",
                $"Foreign to {where}, which runs a permit system but authors no rule for a new signing.",
                "no initial_without_permit rule");

        // Any scheme id other than 1, 21 or 24 gives "Needs permit" with a basis saying the scheme
        // is not implemented; a null SchemeId takes the same branch.
        return rule.SchemeId switch
        {
            WeeklyWageScheme or WeeklyWageOrAmateurScheme => MinimumWage(rule, subject, where),
            UkPostBrexitPointsScheme => PostBrexitPoints(subject),
            _ => new PermitOutcome("Needs permit",
                $"Foreign to {where}, which decides on {rule.SchemeName ?? $"scheme {rule.SchemeId}"} - " +
                "a scheme this build does not model.",
                $"scheme {rule.SchemeId} is not implemented"),
        };
    }

    /// <summary>Schemes 1 and 24: the player must be paid at least a currency's weekly wage, halved for part-time.</summary>
    private PermitOutcome MinimumWage(PermitRule rule, EligibilitySubject subject, string where)
    {
        // Every return below uses this basis, so each outcome names which of the two wage schemes
        // applied.
        string basis = rule.SchemeId == WeeklyWageOrAmateurScheme
            ? "Scheme 24, weekly wage or amateur contract - exact"
            : "Scheme 1, weekly wage - exact";

        // A rule with no cash threshold cannot be tested, whatever the player earns.
        if (rule.ParamCash is not long minimumWageCents)
            return new PermitOutcome("Unknown",
                $"{where} runs a minimum-wage permit test whose threshold this database does not carry.",
                basis);

        // Scheme 24 accepts an amateur in place of the wage minimum.
        if (rule.SchemeId == WeeklyWageOrAmateurScheme && subject.ContractType == 2)
            return new PermitOutcome("Will get a permit",
                $"{where} accepts an amateur contract in place of the weekly-wage minimum.",
                basis);

        // Scheme 1 halves its minimum for a part-time contract.
        bool partTime = rule.SchemeId == WeeklyWageScheme && subject.ContractType == 0;
        // Halving is integer division on the stored value before conversion, so an odd value loses
        // its remainder: 50001 becomes 25000.
        double? minimumWeekly = CurrencyCodes.ToPounds(minimumWageCents / (partTime ? 2 : 1),
            rule.ParamCurrency, _currencies);
        // A null from the conversion turns into "Unknown"; currencies stored without a rate are
        // never in the catalogue.
        if (minimumWeekly is not double minimum)
            return new PermitOutcome("Unknown",
                $"{where}'s minimum wage is authored in a currency this build has not identified " +
                $"(code {rule.ParamCurrency}), so it cannot be compared to a wage in pounds.",
                basis);

        // Checked after the threshold is known, so the "Unknown" message can quote the minimum.
        if (subject.WageGbpPerWeek is not int wage)
            return new PermitOutcome("Unknown",
                $"{where} wants at least £{minimum:N0} a week and this database carries no wage " +
                "for him.",
                basis);

        // Equality passes. With a £500 minimum, a £500 wage gives "Will get a permit".
        if (wage >= minimum)
            return new PermitOutcome("Will get a permit",
                $"His £{wage:N0} a week clears {where}'s £{minimum:N0} minimum" +
                (partTime ? " (halved for a part-time contract)." : "."),
                basis);

        // Only scheme 1 with an unknown contract type can soften a shortfall. With a £500 minimum,
        // a £300 wage clears half (£250) and gives "Long shot", while £200 gives "Won't get a
        // permit". Under scheme 24 every shortfall is "Won't get a permit".
        bool shortOnUnknownContract = rule.SchemeId == WeeklyWageScheme
            && subject.ContractType is null && wage >= minimum / 2;
        return new PermitOutcome(shortOnUnknownContract ? "Long shot" : "Won't get a permit",
            $"His £{wage:N0} a week is short of {where}'s £{minimum:N0} minimum." +
            (shortOnUnknownContract
                ? " His contract type is not in this database, and a part-time contract would halve that."
                : ""),
            basis);
    }

    /// <summary>
    /// True only when the game date is known and falls in 2027 or earlier; it is passed to the
    /// estimate unchanged.
    /// </summary>
    private bool CareerStartInternationals => _gameDate is DateOnly date && date.Year <= 2027;

    /// <summary>
    /// Scheme 21: the post-Brexit points system for a player outside the UK, estimated.
    /// </summary>
    private PermitOutcome PostBrexitPoints(EligibilitySubject subject)
    {
        // Null when his nation is unknown or has no recorded world rank, because nations with a
        // null rank are never loaded.
        int? worldRank = subject.NationId is int n && _worldRanks.TryGetValue(n, out int rank)
            ? rank : null;
        string? playerNation = subject.NationId is int p ? _reference.NationName(p) : null;

        // The cap country is the first of his loan club's and his club's nations that uses the
        // same scheme.
        int? capCountry = new int?[] { subject.LoanClubNationId, subject.ClubNationId }
            .FirstOrDefault(n => n is int x && _sameSchemeNations.Contains(x));

        // The verdict and reason come straight from the estimate; this method only gathers the
        // inputs and adds the basis text. A missing English flag is passed as false.
        var (verdict, reason) = WorkPermitEstimate.Evaluate(new(subject.Age, subject.Caps, playerNation,
            worldRank, subject.LeagueName, subject.CurrentLeagueBand, subject.RecentLeagues,
            subject.LeagueHistoryKnown, capCountry is not null,
            capCountry is int cap ? _reference.NationName(cap) : null,
            subject.CallUpRegister, CareerStartInternationals, subject.MovedToNation,
            subject.SpeaksEnglish ?? false, _gameDate, subject.Club, subject.National,
            subject.FreeAgent, subject.LivedInScheme));

        // The basis marks the result as an estimate rather than FM's own calculation.
        return new PermitOutcome(verdict, reason,
            "Estimate of FM27's UK points system from FM's own record of his matches, his club's " +
            "results and his internationals over the last year, his age and FM's citizenship " +
            "test - agrees with FM's Work Permit Chance filter on 96 % of 326 harvested " +
            "players - not FM's own calculation");
    }

    /// <summary>Reads one permit block, and its rule for new signings where the block is configured.</summary>
    private static (PermitBlockState State, PermitRule? Rule) ReadBlock(DuckDBConnection connection,
        string scope, long scopeId)
    {
        // Any stored state other than "configured" or "empty", including a missing row or a null,
        // becomes Absent.
        PermitBlockState state;
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT State FROM permit_rule_blocks WHERE Scope = $scope AND ScopeId = $id LIMIT 1;
                """;
            command.Parameters.AddNamed("scope", scope);
            command.Parameters.AddNamed("id", scopeId);
            state = command.ExecuteScalar() as string switch
            {
                "configured" => PermitBlockState.Configured,
                "empty" => PermitBlockState.Empty,
                _ => PermitBlockState.Absent,
            };
        }

        // The rule query runs only for a configured block, so Empty and Absent always come back
        // with a null rule.
        if (state != PermitBlockState.Configured)
            return (state, null);

        using var ruleCommand = connection.CreateCommand();
        // LIMIT 1 without ORDER BY returns one matching row, and which one is not fixed if several
        // match; staff rules are left out.
        ruleCommand.CommandText =
            """
            SELECT SchemeId, DecisionDate, ParamInt, ParamCash, ParamCurrency, CostCash
              FROM permit_rules
             WHERE Scope = $scope AND ScopeId = $id AND RuleTag = $tag AND IsStaffRule = 0
             LIMIT 1
            """;
        ruleCommand.Parameters.AddNamed("scope", scope);
        ruleCommand.Parameters.AddNamed("id", scopeId);
        ruleCommand.Parameters.AddNamed("tag", WorkPermitTag);
        using var reader = ruleCommand.ExecuteReader();
        if (!reader.Read())
            return (state, null);

        // Each nullable column maps to a null field instead of throwing on a database NULL.
        return (state, new PermitRule(WorkPermitTag,
            reader.IsDBNull(0) ? null : reader.GetInt32(0),
            reader.IsDBNull(1) ? null : reader.GetInt32(1),
            reader.IsDBNull(2) ? null : reader.GetInt64(2),
            reader.IsDBNull(3) ? null : reader.GetInt64(3),
            reader.IsDBNull(4) ? null : reader.GetInt32(4),
            reader.IsDBNull(5) ? null : reader.GetInt64(5), false));
    }
    /// <summary>
    /// Rows with a null RatePerGbp are skipped, so such a currency is simply absent from the
    /// catalogue. Null names, units and symbols become empty strings.
    /// </summary>
    private static IReadOnlyDictionary<int, Currency> ReadCurrencies(DuckDBConnection connection)
    {
        // Keyed by CurrencyUid; a repeated uid keeps the last row read.
        var currencies = new Dictionary<int, Currency>();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT CurrencyUid, Name, Unit, Symbol, RatePerGbp FROM currencies ORDER BY CurrencyUid;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(4))
                currencies[reader.GetInt32(0)] = new Currency(reader.GetInt32(0),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    reader.IsDBNull(3) ? "" : reader.GetString(3),
                    reader.GetDouble(4));
        return currencies;
    }

    /// <summary>Every nation FM authors a scheme-<paramref name="schemeId"/> permit rule against.</summary>
    private static HashSet<int> ReadSchemeNations(DuckDBConnection connection, int schemeId)
    {
        // Holds nation ids from nation-scope rules only; competition-scope rules never add a
        // nation.
        var names = new HashSet<int>();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT DISTINCT ScopeId FROM permit_rules WHERE Scope = 'nation' AND RuleTag = $tag "
            + "AND IsStaffRule = 0 AND SchemeId = $scheme;";
        command.Parameters.AddNamed("tag", WorkPermitTag);
        command.Parameters.AddNamed("scheme", schemeId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // ScopeId is read as a 64-bit value and narrowed to the int used for nation ids.
            names.Add((int)reader.GetInt64(0));
        }
        return names;
    }

    /// <summary>
    /// Only nations with a rank are loaded, so a failed lookup means the rank is unknown rather
    /// than zero.
    /// </summary>
    private static IReadOnlyDictionary<int, int> ReadWorldRanks(DuckDBConnection connection)
    {
        var ranks = new Dictionary<int, int>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, WorldRank FROM nations WHERE WorldRank IS NOT NULL ORDER BY Id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            ranks[reader.GetInt32(0)] = reader.GetInt32(1);
        return ranks;
    }

    /// <summary>
    /// Sets a blocker and stops at the first missing piece: no rules at all, no club nation, no
    /// division, then no fixture-rule index. The rule lists are filled only when every piece is
    /// present.
    /// </summary>
    private void LoadRegistrationRules(DuckDBConnection connection, long? divisionId)
    {
        _hasRegistrationRules = CountRows(connection, "squad_selection_rules") > 0;
        if (!_hasRegistrationRules)
        {
            _registrationBlocker = "this database carries no squad-registration rules, so nothing can be "
                + "said about whether he could be registered";
            return;
        }
        if (_clubNationId is not int nation)
        {
            _registrationBlocker = "the club's nation is not in this database";
            return;
        }
        if (divisionId is not long competition)
        {
            _registrationBlocker = "this database does not say which division the club plays in";
            return;
        }

        // Read before the index check, so the blocker message can name the competition.
        CompetitionName = ReadCompetitionName(connection, competition);

        // A missing binding row and a null index both give a null index here, and both lead to the
        // blocker.
        var (fixtureRuleIndex, game) = ReadFixtureRuleBinding(connection, competition);
        if (fixtureRuleIndex is not int index)
        {
            _registrationBlocker = (CompetitionName ?? "this competition")
                + " carries no fixture-rule index, so its squad rules cannot be identified";
            return;
        }

        // A null game is matched by the queries as an empty string.
        _registrationRules = ReadSquadRules(connection, nation, game, index, competition);
        _signingCaps = ReadSigningCaps(connection, nation, game, competition);
    }

    /// <summary>Scores one player's chance of being registered in this calculator's club's competition.</summary>
    public RegistrationOutcome Registration(EligibilitySubject subject)
    {
        // A load-time blocker overrides everything, so no rule is checked when the rules could not
        // be identified.
        if (_registrationBlocker is { } blocker)
            return new RegistrationOutcome("Unknown", Capitalise(blocker) + ".");

        // Only caps of the non-EU type count, and only for a player who is non-EU. A value of 0
        // blocks, a positive value consumes a slot, and a negative value falls through to the
        // squad rules.
        foreach (var cap in _signingCaps)
            if (cap.TypeId == NonEuropeanUnionCapType && IsNonEuropeanUnion(subject))
            {
                if (cap.Value == 0)
                    return new RegistrationOutcome("Blocked",
                        $"{Where()} cannot sign a non-EU player from outside the country at all.");
                if (cap.Value > 0)
                    return new RegistrationOutcome("Consumes slot",
                        $"He is non-EU, and {Where()} may sign {cap.Value} such players from abroad a season.");
            }

        // The rules that apply to the player, grouped by type: a group made only of absolute bans
        // blocks him, and any other group makes him take one of its places.
        SquadSelectionRule? blockingBan = null, consumingSlot = null;
        // Rules without a resolved type, or whose subject does not apply to him, are dropped
        // before grouping. Unsupported subjects never apply, so they reach the bans only through
        // UnmodelledBan.
        foreach (var group in _registrationRules.Where(rule => rule.Type is { } type && Applies(type, subject))
                     .GroupBy(rule => rule.TypeId))
        {
            // For example, a group holding only bans blocks him, while a group mixing a ban with a
            // quota is treated as a quota group.
            if (group.All(rule => rule.IsAbsoluteBan))
            {
                // Groups keep the order in which their types first appear in the Id-ordered list,
                // so the earliest all-ban group is the one reported.
                blockingBan ??= group.First();
                continue;
            }

            // A quota group's verdict is the tightest of its rules' maxima.
            foreach (var rule in group)
                if (rule.Quota is { } quota && (consumingSlot?.Quota is not { } tightest
                        || quota < tightest))
                    consumingSlot = rule;
        }

        // A ban outranks every quota, so a blocked player is never reported as merely taking a
        // slot.
        if (blockingBan is not null)
        {
            // Copied to a local so that the interpolated strings below use one reference.
            var ban = blockingBan;
            return new RegistrationOutcome("Blocked",
                $"{Where()} may register no {Describe(ban.Type!)} at all " +
                $"({ban.Type!.Name}, maximum 0).");
        }

        // A ban this build cannot characterise leaves the verdict unknown.
        if (UnmodelledBan() is { } unknown)
            return new RegistrationOutcome("Unknown",
                $"{Where()} carries a registration rule this build does not model - " +
                $"{unknown.Type!.Name}, maximum 0 - so whether he could be registered cannot be said.");

        // The chosen rule carries over between groups: only a strictly smaller quota replaces it,
        // so quotas of 5 and 3 report 3, and on a tie the first rule met stays.
        if (consumingSlot is not null)
        {
            var rule = consumingSlot;
            return new RegistrationOutcome("Consumes slot",
                $"He takes 1 of {rule.Quota} {Describe(rule.Type!)} places at {Where()}" +
                $"{ScopeNote(rule)}. Whether one is free depends on who else is registered.");
        }

        // Reached only when no cap, ban, unmodelled ban or quota applied.
        return new RegistrationOutcome("Unrestricted",
            $"{Where()} carries no nationality limit on registering him.");
    }

    /// <summary>One absolute ban this build could not characterise, if any.</summary>
    private SquadSelectionRule? UnmodelledBan()
    {
        // Scans every loaded rule, applicable or not: an unsupported ban that could affect him is
        // enough to make the verdict unknown.
        foreach (var rule in _registrationRules)
            if (rule.IsAbsoluteBan && rule.Type is { Subject: SquadRuleSubject.Unsupported } type
                && type.CouldTurnOnThePlayer)
                return rule;
        return null;
    }

    /// <summary>
    /// Unsupported and any other subjects give false, so such rules never join a ban or quota
    /// group.
    /// </summary>
    private bool Applies(SquadRuleType type, EligibilitySubject subject)
        => type.Subject switch
        {
            SquadRuleSubject.Foreign => IsForeign(subject),
            SquadRuleSubject.ForeignGoalkeeper => subject.IsGoalkeeper && IsForeign(subject),
            SquadRuleSubject.NonEuropeanUnion => IsNonEuropeanUnion(subject),
            SquadRuleSubject.NonEuropeanUnionOver23 => IsNonEuropeanUnion(subject) && IsOver23(subject),
            _ => false,
        };

    /// <summary>
    /// Whether the club's rules count the player as foreign: by the work-permit exemption gate,
    /// not by nation.
    /// </summary>
    private bool IsForeign(EligibilitySubject subject)
        => WorkPermitExemptionGate.Evaluate(
            new PermitPlayer(subject.NationId, _reference.SecondNationsOf(subject.UniqueId),
                _reference.SettledNationsOf(subject.UniqueId)),
            _clubNationId, _gameDate, _reference.Treatments).Status == PermitExemption.NotExempt;

    /// <summary>
    /// Whether the club's rules count the player as non-EU: foreign to the club by the exemption gate,
    /// and neither his nationality nor any second nationality is inside the European Union on the game
    /// date by the nation treatment lists. An unknown nation or date gives false.
    /// </summary>
    private bool IsNonEuropeanUnion(EligibilitySubject subject)
        => _clubNationId is int club && subject.NationId is int nation && _gameDate is DateOnly date
            && IsForeign(subject)
            && _reference.SecondNationsOf(subject.UniqueId).Prepend(nation)
                .All(n => _reference.Treatments.IsNonEuropeanUnion(club, n, date));

    /// <summary>
    /// Compares calendar years only: with a 2026 game date, a 2002 birth year gives 24 and counts
    /// as over 23, while 2003 gives 23 and does not. An unknown date or birth year gives false.
    /// </summary>
    private bool IsOver23(EligibilitySubject subject)
        => _gameDate is DateOnly date && subject.BirthYear is int birthYear
            && date.Year - birthYear > 23;

    /// <summary>
    /// Unmodelled subjects fall back to the rule type's own name.
    /// </summary>
    private static string Describe(SquadRuleType type) => type.Subject switch
    {
        SquadRuleSubject.Foreign => "foreign players",
        SquadRuleSubject.ForeignGoalkeeper => "foreign goalkeepers",
        SquadRuleSubject.NonEuropeanUnion => "non-EU players",
        SquadRuleSubject.NonEuropeanUnionOver23 => "non-EU players over 23",
        _ => type.Name,
    };

    /// <summary>
    /// The first matching pattern wins, so a rule with both RelegatedFrom and TeamsBasedInNation
    /// set gets only the relegation note.
    /// </summary>
    private static string ScopeNote(SquadSelectionRule rule) => rule switch
    {
        { RelegatedFrom: not null } => " (for clubs relegated from the division above)",
        { ExceptRelegatedFrom: not null } => " (clubs relegated from the division above get more)",
        { TeamsBasedInNation: not null } => " (for clubs based in that nation)",
        _ => "",
    };

    /// <summary>
    /// Fallback wording when the competition has no name in the database.
    /// </summary>
    private string Where() => CompetitionName ?? "this club's competition";

    private static IReadOnlyList<SquadSelectionRule> ReadSquadRules(DuckDBConnection connection,
        int nationId, string? game, int fixtureRuleIndex, long competitionId)
    {
        using var command = connection.CreateCommand();
        // Nation rules must match both the fixture-rule index and the game, while
        // competition-scoped rules are taken for this competition whatever their index or game.
        command.CommandText =
            """
            SELECT Path, FixtureRuleIdx, RuleGroup, SqslType, CompareType, Value, Cash, Currency,
                   StartYear, EndYear, GameType, ScopeTeam, ScopeRelegatedFrom,
                   ScopeExceptRelegatedFrom, ScopeTeamsBasedInNation, ScopeDivision
              FROM squad_selection_rules
             WHERE (Scope = 'nation' AND ScopeId = $nation AND FixtureRuleIdx = $index
                    AND IFNULL(Game, '') = $game)
                OR (Scope = 'competition' AND ScopeId = $competition)
             ORDER BY Id
            """;
        command.Parameters.AddNamed("nation", nationId);
        command.Parameters.AddNamed("index", fixtureRuleIndex);
        // IFNULL on the column and an empty string for a null game let a null game match rows
        // whose Game is null or empty.
        command.Parameters.AddNamed("game", game ?? "");
        command.Parameters.AddNamed("competition", competitionId);
        var rules = new List<SquadSelectionRule>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            int type = reader.GetInt32(3);
            // Rule types the catalogue does not know, or that cannot block a signing, are dropped
            // here, so Registration never sees them.
            if (SquadSelectionTypes.Find(type) is not { CanBlockASigning: true })
                continue;

            // Column order: Path, FixtureRuleIdx, RuleGroup, SqslType, CompareType, Value, Cash,
            // Currency, StartYear, EndYear, GameType, ScopeTeam, ScopeRelegatedFrom,
            // ScopeExceptRelegatedFrom, ScopeTeamsBasedInNation, ScopeDivision.
            rules.Add(new SquadSelectionRule(
                reader.IsDBNull(0) ? "" : reader.GetString(0),
                Integer(reader, 1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                type,
                reader.GetInt32(4),
                Long(reader, 5),
                Long(reader, 6),
                Integer(reader, 7),
                Integer(reader, 8),
                Integer(reader, 9),
                Integer(reader, 10),
                Integer(reader, 11),
                Integer(reader, 12),
                Integer(reader, 13),
                Integer(reader, 14),
                Integer(reader, 15)));
        }
        return rules;
    }

    private static IReadOnlyList<MaxPlayerRule> ReadSigningCaps(DuckDBConnection connection,
        int nationId, string? game, long competitionId)
    {
        using var command = connection.CreateCommand();
        // Only nation-scope caps bound to this competition are read; caps for other competitions
        // of the nation are left out.
        command.CommandText =
            """
            SELECT MxprType, CompetitionId, TeamId, Value, StartYear, EndYear
              FROM max_player_rules
             WHERE Scope = 'nation' AND ScopeId = $nation AND CompetitionId = $competition
               AND IFNULL(Game, '') = $game
             ORDER BY Id
            """;
        command.Parameters.AddNamed("nation", nationId);
        command.Parameters.AddNamed("competition", competitionId);
        command.Parameters.AddNamed("game", game ?? "");
        var rules = new List<MaxPlayerRule>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rules.Add(new MaxPlayerRule(reader.GetInt32(0), Integer(reader, 1),
                Integer(reader, 2), reader.GetInt32(3), Integer(reader, 4), Integer(reader, 5)));
        return rules;
    }

    /// <summary>
    /// Takes the first binding row for the competition; a missing row gives nulls for both values.
    /// </summary>
    private static (int? FixtureRuleIndex, string? Game) ReadFixtureRuleBinding(
        DuckDBConnection connection, long competitionId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT FixtureRulesIndex, Game FROM competition_fixture_rules WHERE CompetitionId = $id LIMIT 1;
            """;
        command.Parameters.AddNamed("id", competitionId);
        using var reader = command.ExecuteReader();
        // A null index and a null game are kept separately, so a row with an index but no game
        // still binds.
        return !reader.Read() ? (null, null)
            : (reader.IsDBNull(0) ? null : reader.GetInt32(0),
               reader.IsDBNull(1) ? null : reader.GetString(1));
    }

    /// <summary>
    /// Used only as a presence check: any count above zero turns that kind of rule on.
    /// </summary>
    private static long CountRows(DuckDBConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM " + table + ";";
        // A null scalar is counted as zero rows.
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    private static string? ReadCompetitionName(DuckDBConnection connection, long competitionId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Name FROM competitions WHERE Id = $id LIMIT 1;";
        command.Parameters.AddNamed("id", competitionId);
        // Any non-string result, including no row, gives null, and callers then use their fallback
        // wording.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Shared by the two rule readers to map database NULL to a null int.
    /// </summary>
    private static int? Integer(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    private static long? Long(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
}
