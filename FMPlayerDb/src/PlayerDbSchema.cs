using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

public static class PlayerDbSchema
{
    /// <summary>
    /// DDL for the nation, eligibility, currency, permit and squad-rule tables. EnsurePermitTables
    /// runs it as one command. Every statement is CREATE TABLE IF NOT EXISTS, so a file that
    /// already has one of these tables keeps it and its rows as they are, and a changed column list
    /// here only reaches files that lack the table.
    /// </summary>
    internal const string CreatePermitTables = """
-- One row per nation FM ships. Exists because the exemption gate needs a nation's CONTINENT and
-- REGION to resolve a treatment rule, and because the permit score needs its world ranking -
-- neither of which players.NationId/NationName can carry.
--
-- ⚠️ Region and continent are FM's own numbering with no names anywhere in the database: region
-- 12 is identified as the British Isles by its five members, not by a string. Store the number.
CREATE TABLE IF NOT EXISTS nations (
    Id            INTEGER PRIMARY KEY,
    Name          TEXT COLLATE NOCASE,

    -- 0 Africa, 1 Asia, 2 Europe, 3 N/C America, 4 Oceania, 5 South America.
    ContinentId   INTEGER,

    -- 27 regions. Region 12 is exactly {England, N. Ireland, Rep. of Ireland, Scotland, Wales}
    -- and nobody else on earth - the Common Travel Area, and the reason England's non-foreign
    -- list needs nothing hardcoded.
    RegionId      INTEGER,

    -- FM's Nfrp, a float32 points total. ⚠️ FM ships POINTS, NOT A POSITION.
    RankingPoints REAL,

    -- Derived: the rank we get by sorting RankingPoints. Ours, not FM's - see the source stamp.
    WorldRank     INTEGER,

    -- FM's development tier, byte 30 of the nation record: 1 England, Germany, Japan, USA, Norway, Saudi
    -- Arabia; 2 Brazil, Argentina, India, China, Mexico, Russia, South Africa; 3 Nigeria, Haiti, Chad.
    -- NULL where FM leaves it 0. The staff-interest "standard of living" term compares it.
    EconomicTier  INTEGER
);

-- FM's Nagr: which dated agreements a nation belongs to. This IS the "dated agreement" the
-- engine's exemption test reads.
--
-- ⚠️ MEMBERSHIP IS ITSELF DATED and an undated test is wrong in both directions in an advanced
-- save: Croatia joins agreement 0 only in 2013, Albania/Bosnia/North Macedonia/Serbia only in
-- 2030, and Ukraine's humanitarian entries expire mid-2025. England's list is EMPTY, which is
-- exactly what post-Brexit looks like from the engine's side.
--
-- 0 EU · 1 EEA · 2 ACP/Cotonou · 3 British Overseas Territories · 4 Turkic States · 5 EFTA.
-- The ids are identified by membership and by twenty-odd historically exact accession dates;
-- the display names live in the language database and are not read.
CREATE TABLE IF NOT EXISTS nation_agreement (
    NationId    INTEGER NOT NULL,
    AgreementId INTEGER NOT NULL,
    StartDate   TEXT,
    EndDate     TEXT,
    PRIMARY KEY (NationId, AgreementId)
) WITHOUT ROWID;

-- FM's Nefr and Nnfr. A ROW IS A RULE, NOT A NATION: it may name a nation, a continent, a
-- region, an agreement, or an exclusion, with a validity window.
--
-- ⚠️ FM NORMALISES. Spain's EU list is not 26 nation rows, it is ONE row carrying AgreementId 0.
-- An importer expecting 26 rows reads zero.
--
-- ⚠️⚠️ List = 'Nnfr' is the PERMIT EXEMPTION list. List = 'Nefr' is the SQUAD QUOTA list and
-- must NEVER be folded into the exemption gate: England's Nefr genuinely is {EFTA, EU}, and
-- folding it in would exempt every EU player at an English club. The nation that has a permit
-- gate has an Nnfr; the nations that have a quota have an Nefr and no Nnfr at all.
CREATE TABLE IF NOT EXISTS nation_foreign_rule (
    OwnerNationId    INTEGER NOT NULL,
    List             TEXT    NOT NULL,   -- 'Nefr' | 'Nnfr'
    Idx              INTEGER NOT NULL,   -- order within the list
    NationId         INTEGER,            -- nfrn, ordinal already resolved to a nation id
    ContinentId      INTEGER,            -- nfrc
    ExcludedNationId INTEGER,            -- fren; this row SUBTRACTS
    RegionId         INTEGER,            -- nfrr
    AgreementId      INTEGER,            -- nfra
    StartDate        TEXT,
    EndDate          TEXT,
    PRIMARY KEY (OwnerNationId, List, Idx)
) WITHOUT ROWID;

-- Second nationality / eligibility, from the person relationship list, type 9.
--
-- ⚠️ THIS IS AN ELIGIBILITY LIST, NOT A CITIZENSHIP LIST. Jude Bellingham reads Republic of
-- Ireland through a grandparent. Ntin records WHICH of FM's twelve nationality-info values the
-- entry carries, but 97.2 % of the corpus is "Eligible For Nation", so the gate tests
-- MEMBERSHIP - as the engine does - and Ntin is here for the reader, not for the branch.
CREATE TABLE IF NOT EXISTS player_second_nation (
    UniqueId INTEGER NOT NULL,
    NationId INTEGER NOT NULL,
    Ntin     INTEGER,
    PRIMARY KEY (UniqueId, NationId)
) WITHOUT ROWID;

-- Settled status, from the same list, type 109. 786 imported players; 99.5 % of all entries name
-- a UK nation, which is what identifies the field - settled status is a UK immigration concept.
--
-- ⚠️ This is the shipped database's value. Whether a played save GRANTS settled status after five
-- years has NOT been tested, and it is exactly the sort of thing that would change in a career.
CREATE TABLE IF NOT EXISTS player_settled_status (
    UniqueId INTEGER NOT NULL,
    NationId INTEGER NOT NULL,
    PRIMARY KEY (UniqueId, NationId)
) WITHOUT ROWID;

-- Games played in a division level, from the same list, type 124.
--
-- ⚠️ 99.6 % ITALY. This is Serie A's own rule, not England's, and it does NOT supply scheme 21's
-- England appearance term. Imported because it is read off the same entry for free; consumed by
-- nothing yet - no field in the squad-selection or transfer-rule schemas references it, and that
-- was looked for across both schemas and the 389-value type enum.
CREATE TABLE IF NOT EXISTS player_division_games (
    UniqueId INTEGER NOT NULL,
    NationId INTEGER NOT NULL,
    Games    INTEGER,
    PRIMARY KEY (UniqueId, NationId)
) WITHOUT ROWID;

-- A player's appearances per (season, club, competition) in the shipped database's last two
-- completed seasons, from pl_hist_dt.dat (FMDatabase.PlayerLeagueSeasons). Only rows with games.
--
-- The UK work-permit estimate reads it at career start: FM27's scheme 21 scores having played in a
-- league of a given band in the last year, and the share of its games he played.
-- A played save's own season stats take over once a season is played.
-- Season is the starting year: 2025 is 2025/26.
CREATE TABLE IF NOT EXISTS player_league_seasons (
    UniqueId      INTEGER NOT NULL,
    Season        INTEGER NOT NULL,
    ClubId        INTEGER NOT NULL,
    CompetitionId INTEGER NOT NULL,
    Appearances   INTEGER NOT NULL,
    -- The competition's games that season: the 98th percentile of every player's appearances in it,
    -- taken over the whole file before the import keeps only its own players.
    LeagueGames   INTEGER NOT NULL,
    PRIMARY KEY (UniqueId, Season, ClubId, CompetitionId)
) WITHOUT ROWID;

-- FM's currency table. THE EXCHANGE RATE IS DATA, NOT A CONSTANT: a hardcoded rate is one of the
-- build's named traps, because comparing an unconverted Danish threshold to a sterling wage gets
-- a whole nation wrong.
--
-- RatePerGbp is FM's Cexr, hinted by FM as "Compared to the value of the Pound Sterling", so the
-- conversion is GBP = cash / RatePerGbp. Controls: UK Pound is 1.0 EXACTLY and European Euro is
-- 1.15713048 - the constant this project had reverse-derived from .dbc money by another route.
--
-- ⚠️ Read Cexr, NOT the last entry of the rate history: the euro's 2024 history value is
-- 1.18135297 and it is Cexr that the authored money matches.
CREATE TABLE IF NOT EXISTS currencies (
    CurrencyUid INTEGER PRIMARY KEY,
    Name        TEXT COLLATE NOCASE,
    Unit        TEXT,
    Symbol      TEXT,
    RatePerGbp  REAL
);

-- The compact `curr` code a rule carries, mapped to the currency table.
--
-- ⚠️ THE CODE IS NOT THE CURRENCY'S UNIQUE ID, not its ordinal, and no code -> uid array exists
-- anywhere in the game binary. What identifies a code is the corpus distribution - each one is
-- confined to a single country's competitions - so this table is EVIDENCE-GRADED and deliberately
-- short. A code with no row here must surface as UNKNOWN and NEVER as GBP.
--
-- ⚠️ An ABSENT curr on a rule DOES mean GBP. That is a different statement from an unknown code,
-- and code 23 is the reason the distinction matters: it was once read as GBP off a single England
-- record whose cash was zero, and all 125 non-zero instances of it are Turkish.
CREATE TABLE IF NOT EXISTS currency_codes (
    Code        INTEGER PRIMARY KEY,
    CurrencyUid INTEGER,
    Name        TEXT COLLATE NOCASE,
    RatePerGbp  REAL,
    Evidence    TEXT
);

-- Whether a scope declares permit rules at all, and this is the table that keeps ABSENT apart
-- from EMPTY.
--
-- ⛔ 'empty' MUST import as UNKNOWN, never as "unrestricted". Thirty-nine nations declare wkpm
-- and leave it empty - Spain, Germany, France and Italy among them - and every one of those is a
-- nation whose restriction lives in the registration tables instead.
CREATE TABLE IF NOT EXISTS permit_rule_blocks (
    Scope        TEXT    NOT NULL,   -- 'nation' | 'competition'
    ScopeId      INTEGER NOT NULL,
    SourceMember TEXT,
    State        TEXT    NOT NULL,   -- 'absent' | 'empty' | 'configured'
    PRIMARY KEY (Scope, ScopeId)
) WITHOUT ROWID;

-- One authored permit rule.
--
-- ⚠️ KEYED ON (scope, id, tag), NOT on nation alone. Permit rules are not only nation-level:
-- Sweden's Superettan carries a competition-level rule, and a nation-keyed table would silently
-- drop it.
--
-- ⚠️ IsStaffRule is decided BY TAG (stWP), never by SchemeId. Austria and Denmark set their staff
-- rule's type to 1, so a type-based filter scores a staff rule as a player rule.
--
-- ⚠️ ParamInt and ParamCash are the same authored field under two types, and which one it is is
-- decided by the scheme: FM's schema declares `info` as MONEY on schemes 1 and 24 and as a plain
-- threshold integer on every other scheme. Never read one as the other.
CREATE TABLE IF NOT EXISTS permit_rules (
    Scope         TEXT    NOT NULL,   -- 'nation' | 'competition'
    ScopeId       INTEGER NOT NULL,
    RuleTag       TEXT    NOT NULL,   -- wopm | wtpm | ctrn | appe | stWP
    SourceMember  TEXT,
    SchemeId      INTEGER,            -- FM's `type` under the wpdt enum
    SchemeName    TEXT COLLATE NOCASE,
    DecisionDate  INTEGER,            -- decd, 0..4. STORE IT, NEVER BRANCH ON IT
    ParamInt      INTEGER,            -- `info` where the scheme types it as a threshold
    ParamCash     INTEGER,            -- `info` where the scheme types it as money
    ParamCurrency INTEGER,            -- the compact curr code; NULL means GBP
    ParamCashGbp  REAL,               -- derived; NULL when the code could not be resolved
    CostCash      INTEGER,            -- wpcs, what the application costs
    IsStaffRule   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Scope, ScopeId, RuleTag)
) WITHOUT ROWID;

-- The nation's fxrl list. A competition binds to ONE entry of it.
-- ⚠️ KEYED ON (nation, GAME, index), not on the nation alone. Ten nations ship two rules members,
-- a men's and a women's, and their limits differ: Spain's women's file caps non-EU registrations
-- at five where the men's caps them at three, and Italy's women's file carries a non-EU rule its
-- men's file has none of. Merging them on the nation id puts both lists into one and corrupts the
-- four biggest leagues in Europe. FM's own folder path is the discriminator.
CREATE TABLE IF NOT EXISTS nation_fixture_rules (
    NationId     INTEGER NOT NULL,
    Game         TEXT    NOT NULL,   -- 'men' | 'women' | '' when the member names no path
    Idx          INTEGER NOT NULL,
    Name         TEXT COLLATE NOCASE,
    HighestLevel INTEGER,
    LowestLevel  INTEGER,
    PRIMARY KEY (NationId, Game, Idx)
) WITHOUT ROWID;

-- ⭐ How a competition picks its fixture-rule entry: fxri, FM's own fixture_rules_index, a direct
-- index into the nation's fxrl list. 115 of 115 populated indices resolve and 18 of 18 named
-- tiers land on the correspondingly named entry, on indices that are not in list order.
--
-- 🔴 DO NOT MATCH ON THE hidl/lwdl LEVEL BAND INSTEAD. Germany's REGIONAL entry spans levels 2-3
-- and its THIRD entry spans level 2, so a band match finds two entries covering 3. Liga with
-- contradictory caps - 3 and ZERO - and a first-match reader turns 3. Liga into a total non-EU
-- ban. The band is a documented fallback, reachable only when fxri is absent or 255.
-- ⚠️ 188 competition ids are authored by more than one member - format variants of the same
-- competition, "2025"/"2026"/"11_teams"/"12_teams". They agree on the index in 186 cases; where
-- they DISAGREE the index is stored as NULL, so those two competitions read UNKNOWN rather than
-- taking whichever variant happened to be written last.
CREATE TABLE IF NOT EXISTS competition_fixture_rules (
    CompetitionId     INTEGER PRIMARY KEY,
    NationId          INTEGER,
    Game              TEXT,
    FixtureRulesIndex INTEGER
);

-- FM's sqsr = squad_selection_rules: who may be in a squad.
--
-- 🔴 THE SCOPE FAMILY IS THE MOST IMPORTANT COLUMN HERE. Two thirds of sqsr is MATCHDAY
-- selection, which does not stop a club signing anybody - it stops it picking him. Only the
-- registration, roster-size and season-quota families bear on whether a signing can be
-- registered, and reporting a matchday limit as if it blocked a transfer is a wrong answer.
--
-- ⚠️ CompareType is FM's cmty and 255 IS -1 IS less_than - NOT "unset". It carries 899 of the
-- 1,394 populated values, so a reader that drops 255 as unset discards or inverts two thirds of
-- every squad rule in the game. The comparison is INCLUSIVE: less_than 25 means "at most 25",
-- proved by the Premier League 25/8 and Serie A 25/4/8 controls, and by 33 rules carrying
-- less_than 0, which under an exclusive reading no squad on earth could satisfy.
--
-- ⚠️ Path is kept because MLS's rules live TWO levels down, under a deadline-date record, and a
-- reader that flattened them would report "MLS has no squad rules".
CREATE TABLE IF NOT EXISTS squad_selection_rules (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope         TEXT    NOT NULL,   -- 'nation' | 'competition' | 'continent'
    ScopeId       INTEGER NOT NULL,
    Game          TEXT,               -- 'men' | 'women' - see nation_fixture_rules
    SourceMember  TEXT,
    RuleGroup     TEXT COLLATE NOCASE,-- the fxrl entry's own plain-text name: 'SERIE A', 'MLS'
    Path          TEXT,               -- fxrl[n]{/sddt[m]}
    FixtureRuleIdx INTEGER,           -- n, what a competition's fxri joins to
    SqslType      INTEGER NOT NULL,
    SqslName      TEXT COLLATE NOCASE,
    ScopeFamily   TEXT COLLATE NOCASE,-- registration | roster_size | quota | matchday | eleven | other
    CompareType   INTEGER,            -- -1 less_than | 0 equals | 1 more_than
    Value         INTEGER,
    Cash          INTEGER,
    Currency      INTEGER,
    StartYear     INTEGER,
    EndYear       INTEGER,
    GameType      INTEGER,
    ScopeTeam                   INTEGER,
    ScopeRelegatedFrom          INTEGER,  -- trfr
    ScopeExceptRelegatedFrom    INTEGER,  -- etrf
    ScopeTeamsBasedInNation     INTEGER,  -- tbin
    ScopeDivision               INTEGER
);

-- FM's trrl/mxpr = transfer_rules/max_player_rules. Eight rows in the whole game, and three of
-- them are Italy's extracomunitari rule.
--
-- ⚠️ Value IS SIGNED and 255 on disk means -1 means NO LIMIT. Store it as -1. Folding -1 to NULL
-- loses the only positive "unrestricted" in the big five - Serie A - and taking 255 at face value
-- gives Serie A a 255-player allowance, which is harmless only by luck.
CREATE TABLE IF NOT EXISTS max_player_rules (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope         TEXT    NOT NULL,
    ScopeId       INTEGER NOT NULL,
    Game          TEXT,
    SourceMember  TEXT,
    MxprType      INTEGER NOT NULL,
    MxprName      TEXT COLLATE NOCASE,
    CompetitionId INTEGER,
    TeamId        INTEGER,
    Value         INTEGER,            -- -1 = no limit
    StartYear     INTEGER,
    EndYear       INTEGER
);
""";

    /// <summary>
    /// Secondary indexes for the permit tables. EnsurePermitTables runs them right after the table
    /// DDL, and CreateIndexes replays them after DropIndexes has removed them; IF NOT EXISTS lets
    /// both paths run on the same file. Declared above ExpectedColumns because static fields
    /// initialise in text order and Create, which that field runs, reaches this array.
    /// </summary>
    private static readonly string[] PermitIndexes =
    {
        "CREATE INDEX IF NOT EXISTS ix_nfr_owner ON nation_foreign_rule(OwnerNationId, List);",
        "CREATE INDEX IF NOT EXISTS ix_nagr_agreement ON nation_agreement(AgreementId);",
        "CREATE INDEX IF NOT EXISTS ix_ssr_scope ON squad_selection_rules(Scope, ScopeId, FixtureRuleIdx);",
        "CREATE INDEX IF NOT EXISTS ix_mpr_scope ON max_player_rules(Scope, ScopeId);",
        "CREATE INDEX IF NOT EXISTS ix_cfr_nation ON competition_fixture_rules(NationId);",
    };


    /// <summary>
    /// Create stores this in meta under the key SchemaVersion, overwriting any earlier value. It is
    /// text because meta.Value is TEXT.
    /// </summary>
    public const string SchemaVersion = "2";

    /// <summary>
    /// The columns of <c>players</c> the filter table copies, ahead of the computed score columns.
    /// </summary>
    public static readonly string[] IndexedColumns =
    {
        "Name", "Surname", "NationId", "Age", "BirthYear", "Gender",
        "IsGoalkeeper", "HeightCm", "IsInLoadedLeague",
        "WageGbpPerWeek", "MinimumFeeReleaseClauseGbp",
        "ClubId", "Club", "ContractExpiryYear", "ContractExpiryDate", "SquadStatus", "IsRetiring",
        "CurrentAbility", "PotentialAbility", "PotentialAbilityMax",
        "GrowthLeft", "GrowthLeftPercentage",
        "CurrentReputation", "WorldReputation", "TraitCount",

        "PosGoalkeeper", "PosDefenderLeft", "PosDefenderCentre", "PosDefenderRight",
        "PosWingBackLeft", "PosWingBackRight", "PosDefensiveMidfielder", "PosMidfielderLeft",
        "PosMidfielderCentre", "PosMidfielderRight", "PosAttackingMidfielderLeft",
        "PosAttackingMidfielderCentre", "PosAttackingMidfielderRight", "PosStriker",

        "Crossing", "Dribbling", "Finishing", "FirstTouch", "Heading", "LongShots", "Marking",
        "Passing", "Tackling", "Technique", "Corners", "FreeKickTaking", "LongThrows",
        "PenaltyTaking", "Aggression", "Anticipation", "Bravery", "Composure", "Concentration",
        "Decisions", "Determination", "Flair", "Leadership", "OffTheBall", "Positioning",
        "Teamwork", "Vision", "WorkRate", "Acceleration", "Agility", "Balance", "JumpingReach",
        "NaturalFitness", "Pace", "Stamina", "Strength", "AerialReach", "CommandOfArea",
        "Handling", "Kicking", "OneOnOnes", "Reflexes", "Consistency", "ImportantMatches",
        "InjuryProneness", "Determination", "Professionalism", "Ambition",

        "LeftFoot", "RightFoot", "Ethnicity", "HairColour", "SkinTone", "BodyType",
    };

    /// <summary>The table the filter UI queries instead of <c>players</c>.</summary>
    public const string FilterTable = "player_filter";

    /// <summary>The projection catalogue's, built only when an import wrote <c>player_projection</c> - a
    /// database with no projection carries none.</summary>
    public const string ProjectionFilterTable = "player_projection_filter";

    /// <summary>
    /// Holds UniqueId plus the NameColumns text, so a name search reads a narrow table and joins
    /// back to the filter table on UniqueId. RebuildNamesTable drops it instead of building a
    /// partial copy when players lacks any of those columns.
    /// </summary>
    public const string NamesTable = "player_names";

    /// <summary>The text columns the names table copies off <c>players</c>; the filter table keeps only
    /// INTEGER and REAL columns - see <see cref="FilterTable"/>.</summary>
    public static readonly string[] NameColumns = { "Name", "Surname", "FullBirthName" };

    /// <summary>
    /// Candidate columns for both filter tables, in this order: the copied player columns,
    /// TraitMask, then each score family. Distinct with ordinal comparison keeps only the first
    /// occurrence of a repeated name, so a name listed twice becomes one column at its first place.
    /// Text names such as Name, Surname and Club stay in this list; RebuildFilterTable drops them
    /// later, because it keeps only columns the source declares INTEGER or REAL.
    /// </summary>
    public static readonly string[] FilterColumns = IndexedColumns
        .Concat(["TraitMask"])
        .Concat(IxreVia.Contracts.PlayerScoreColumns.Indexed)
        .Concat(IxreVia.Contracts.PlayerScoreColumns.IndexedPopulationDerived)
        .Concat(IxreVia.Contracts.MatchEngineScoreColumns.IndexedPopulationDerived)
        .Concat(IxreVia.Contracts.MatchEngineSkillScoreColumns.IndexedPopulationDerived)
        .Concat(IxreVia.Contracts.MatchEngineRoleFitColumns.IndexedPopulationDerived)
        .Concat(IxreVia.Contracts.JoinLikelihoodColumns.Indexed)
        .Concat(IxreVia.Contracts.SquadFitColumns.Indexed)
        .Concat(IxreVia.Contracts.LikelyPriceColumns.Indexed)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>The text columns of <c>players</c> that each get an index of their own.</summary>
    public static readonly string[] SeekableTextColumns = { "Name", "Surname", "Club" };

    /// <summary>Composite indexes on the filter table, built only where every column made it in.</summary>
    public static readonly (string Name, string Columns)[] FilterIndexes =
    {
        ("loaded_ca", "IsInLoadedLeague, CurrentAbility, PotentialAbility"),
        ("loaded_pa", "IsInLoadedLeague, PotentialAbility, CurrentAbility"),
        ("ca",        "CurrentAbility, PotentialAbility"),
        ("pa",        "PotentialAbility, CurrentAbility"),
    };

    public const string CreateTables = """
PRAGMA journal_mode = OFF;
PRAGMA synchronous  = OFF;

CREATE TABLE IF NOT EXISTS meta (
    Key   TEXT PRIMARY KEY,
    Value TEXT
);

CREATE TABLE IF NOT EXISTS competitions (
    Id         INTEGER PRIMARY KEY,
    Ordinal    INTEGER NOT NULL UNIQUE,
    Name       TEXT NOT NULL COLLATE NOCASE,
    ShortName  TEXT NOT NULL COLLATE NOCASE,
    Code       TEXT NOT NULL COLLATE NOCASE,

    -- How strong a division FM thinks this is, on the same 0-10,000 scale as a club's
    -- reputation: Premier League 7,227, English fifth tier 3,500. 0 means FM records none,
    -- which is the normal case for a CUP - every cup in the game reads 0, the Champions
    -- League included - and for defunct and youth rows. Do not read 0 as "worthless".
    Reputation INTEGER NOT NULL DEFAULT 0,

    -- 1 = the top division of its nation, 2 = the second, up to 12. 0 = the record gives it
    -- no pyramid level at all: cups, and the university/state/women's lower leagues FM files
    -- outside a pyramid.
    Tier       INTEGER NOT NULL DEFAULT 0,

    -- The nation whose pyramid this belongs to, as the same sparse id players carry.
    -- 0 for a continental or world competition.
    NationId   INTEGER NOT NULL DEFAULT 0
);

-- One row per club in the shipped database, ~96,335 of them. This is the club table itself,
-- not a summary of who plays where: reserve sides, youth sides and the whole 2.0e9 women's
-- band are all in here, so a club-picker wants a filter, not this table raw.
--
-- Names are ALSO denormalised onto players (ClubId/Club/ClubName) and that stays: a search
-- returning 400,000 rows must not join. Read this table for the thing players does not carry
-- - the club's nation - and for "every club in nation X" questions.
--
-- Only what no save changes lives here. Reputation, division and balance move with a career,
-- so they are in club_state, one row per club per save.
--
-- NOT the same thing as save_team_codes, which maps a SAVE's internal team code to a club.
CREATE TABLE IF NOT EXISTS clubs (
    Id         INTEGER PRIMARY KEY,
    Name       TEXT NOT NULL COLLATE NOCASE,   -- full name, "Manchester United"
    ShortName  TEXT NOT NULL COLLATE NOCASE,   -- what FM prints in a grid, "Man Utd"

    -- The club's own nation, as the sparse id players.NationId uses, from the club record's own block
    -- (ClubTable). Fixed 2026-11-29: it was read from the NEXT record's block (74.5 % agreement with the
    -- squad's nation; now 99.3 %, and 98.3 % in the 2.0e9 extended pool, which is no longer withheld).
    --
    -- NULL for clubs whose dense code is not one the nation index knows (almost all defunct nations).
    NationId   INTEGER,

    -- The club's city: FM's city record id and its coordinates in degrees (client_db table 2, through the
    -- city ordinal in the club's own record). NULL when the record names none. For distances between clubs,
    -- as FM's staff-interest formula measures them.
    CityId     INTEGER,
    Latitude   REAL,
    Longitude  REAL
);

-- One row per club: the club's save-varying state. Lives in the per-save half of a split
-- career database (SaveDatabase.SaveTables), so a season-two view reads season-two finances.
CREATE TABLE IF NOT EXISTS club_state (
    ClubId         INTEGER PRIMARY KEY,

    -- The division the club plays in, as an id in competitions(Id) - so club quality can be
    -- read off the competition's Reputation and Tier. NOT in the club record: five searches
    -- for it there are closed (FMDatabase.ClubDivisions). It comes from pl_hist_dt.dat,
    -- whose player-season rows carry (season, club, competition).
    --
    -- NULL for 70,040 of 96,336 rows and that is NOT "no division": it means the club has no
    -- player-season rows at all - reserve sides, youth sides and the 2.0e9 extended pool,
    -- mostly. Read NULL as "this database does not say", exactly as for Reputation.
    DivisionId     INTEGER REFERENCES competitions(Id),

    -- The season the division was read from, as its starting year. 2025 is the shipped
    -- database's own season; an older year means the club has no current registration and
    -- this is the last division it is known to have played in, which for a defunct or
    -- reformed club may no longer be true.
    DivisionSeason INTEGER,

    -- Which layer the division came from: 'pl_hist_dt.dat' for the shipped answer, or
    -- 'save' when a played save superseded it after promotion or relegation. Same contract
    -- as player_season_stats.ClubSource - a query that needs the live answer can filter on
    -- it instead of silently mixing two vintages.
    DivisionSource TEXT COLLATE NOCASE,

    -- FM's club reputation, 0-10,000. NULL means THE SHIPPED DATABASE DOES NOT SAY, which is
    -- two thirds of the table - mostly reserve and village sides, but also entire national
    -- blocks including every Bundesliga and Eredivisie club. Never read NULL as "small club",
    -- and never sort clubs by it without excluding NULLs first. ClubTable.Build documents
    -- what was checked and what remains unexplained. StateSource says whether this row's
    -- figure is the shipped one or the save's, which covers far more clubs.
    Reputation     INTEGER,

    -- The club's bank balance in POUNDS, from server_db. Negative for a club in debt -
    -- Sunderland -37,900,000, Nottingham Forest -32,600,000, Corinthians, Sao Paulo.
    --
    -- *** THIS IS A BALANCE, NOT A BUDGET. *** It says what the club has, not what a manager
    -- may spend. FM's other six club money fields - both transfer budgets, both wage budgets,
    -- the maximum wage allowed and the scouting budget - are NOT in the shipped database and
    -- that is established, not assumed: scratchpad/py/club_budget/FINDINGS.md. Do not label
    -- this column, or anything derived from it, as a transfer budget.
    --
    -- GBP as stored, like every other money column here. EUR = GBP * 1.15713048, and the
    -- figure is round in the club's OWN currency: England and Scotland round in sterling,
    -- Italy/Spain/Portugal/France/Germany in euros, Brazil and the USA in neither. Belgium is
    -- the known oddity and rounds in sterling.
    --
    -- NULL means THE SHIPPED DATABASE DOES NOT SAY, which is 73.4 % of the table, and it is a
    -- DIFFERENT 73.4 % from Reputation's - 22.9 % of the clubs with no reputation do carry a
    -- balance, Bayern, Dortmund, Ajax, PSV and Feyenoord among them. So this reaches clubs
    -- Reputation cannot. Never read NULL as "broke". A save's figure (StateSource 'save') is
    -- whole pounds for every club, read from the club's finance record (SaveClubStateReader).
    BalanceGbp     INTEGER,

    -- Where Reputation and BalanceGbp came from: 'shipped' for the shipped database's values,
    -- 'save' when a save's club record supplied both. A club the save reader could not
    -- identify keeps the shipped values and says so. Says nothing about the division, which
    -- DivisionSource covers.
    StateSource    TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS manager_trophies (
    Id                           INTEGER PRIMARY KEY AUTOINCREMENT,
    CareerId                     INTEGER NOT NULL,
    ManagerName                  TEXT NOT NULL COLLATE NOCASE,
    ClubId                       INTEGER NOT NULL,
    ClubName                     TEXT COLLATE NOCASE,
    ClubShortName                TEXT COLLATE NOCASE,
    CompetitionId                INTEGER NOT NULL,
    WonDate                      TEXT NOT NULL,
    SeasonStartYear              INTEGER NOT NULL,
    Season                       TEXT NOT NULL COLLATE NOCASE,
    GroupIndex                   INTEGER NOT NULL,
    WinIndex                     INTEGER NOT NULL,
    UNIQUE (CareerId, ManagerName, ClubId, CompetitionId, WonDate, GroupIndex, WinIndex),
    FOREIGN KEY (CompetitionId) REFERENCES competitions(Id)
);

CREATE TABLE IF NOT EXISTS players (
    UniqueId                     INTEGER PRIMARY KEY,

    Name                         TEXT NOT NULL COLLATE NOCASE,
    FirstName                    TEXT COLLATE NOCASE,
    Surname                      TEXT COLLATE NOCASE,
    CommonName                   TEXT COLLATE NOCASE,
    FullBirthName                TEXT COLLATE NOCASE,

    DateOfBirth                  TEXT,
    BirthYear                    INTEGER NOT NULL,
    Age                          INTEGER NOT NULL,

    -- 0 unknown, 1 male, 2 female. 0 means no route supplied one, which can only happen for
    -- a person a save added; the base import always knows.
    Gender                       INTEGER NOT NULL DEFAULT 0,

    NationId                     INTEGER NOT NULL,
    Nation                       TEXT COLLATE NOCASE,
    NationName                   TEXT COLLATE NOCASE,
    NationCode                   TEXT COLLATE NOCASE,

    -- The club at career start (SoT §2.14). ClubId 0 means the person has none - a free
    -- agent, a retired player or a member of staff - and then both name columns are NULL.
    -- A non-zero id with NULL names means the client_db club table did not know it, which
    -- is rare enough to be worth noticing rather than papering over.
    ClubId                       INTEGER NOT NULL DEFAULT 0,
    Club                         TEXT COLLATE NOCASE,   -- short name, "Man Utd"
    ClubName                     TEXT COLLATE NOCASE,   -- full name, "Manchester United"

    -- Which evidence placed him at that club. NULL is the career-start club from the base
    -- import; 'save' is the team-code membership vote over a save's live squads; 'changeset'
    -- is the career-creation Pcti fallback, only ever trusted where ClubId was still 0.
    -- Written by SaveApplier for EVERY player the save could place, moved or not, because
    -- its real job is to say "this save had evidence for him": a rebuild keeps the previous
    -- file's save-written club exactly where the new one's stamp is NULL - see
    -- LocatorRetention.
    ClubSource                   TEXT COLLATE NOCASE,

    -- The club a loanee is playing for. NULL unless the save's team registrations show a
    -- loan, in which case ClubId is the club he is contracted to (the one that sells him) and
    -- this is the club FM's own club column shows. See PlayerRow.LoanClubId.
    LoanClubId                   INTEGER,
    LoanClub                     TEXT COLLATE NOCASE,   -- short name
    LoanClubName                 TEXT COLLATE NOCASE,   -- full name

    PositionSummary              TEXT NOT NULL,
    IsGoalkeeper                 INTEGER NOT NULL,
    HeightCm                     INTEGER NOT NULL,
    -- Weekly wage in POUNDS. NULL means no source supplied one.
    --
    -- Career-start from the base import (people_db, technical_start+175), then REFRESHED to
    -- the save's CURRENT contract wage by SaveApplier (AgreedImportanceReader.WageAt).
    -- 79 % of a one-season career's live records and 52-59 % of a ten-season one's get the
    -- refresh; the rest are mostly players with no contract record. The app's own wage
    -- column, and MAX(wage) per club, are therefore only as current as the last save applied
    -- - a database with no save applied is entirely career-start.
    WageGbpPerWeek               INTEGER,

    -- Whether that wage is the save's current figure. NULL means no save located his
    -- contract wage, so the wage above (if any) is career-start from people_db; 'save' means
    -- the contract reader supplied it (meta SaveWageReader = 'contract' says which reader
    -- wrote the stamps). The stamp is what lets a full rebuild keep the last located wage
    -- instead of silently regressing the players a save misses - see LocatorRetention.
    WageSource                   TEXT COLLATE NOCASE,

    -- FM's own transfer value in POUNDS, from the applied save's live record (cluster+97).
    -- NULL means no save supplied one; exactly 300000000 is FM's not-for-sale state, not a
    -- price. Raw input to FMScoring.LikelyPricePass, which writes the displayed price.
    SaveTransferValueGbp         INTEGER,

    -- Minimum-fee release clause in POUNDS. NULL means the player has none, which is the
    -- normal case: only 0.20 % of the database carries one. Multiply by 1.15713048 for the
    -- euro figure FM's editor shows. SoT §2.9e.
    MinimumFeeReleaseClauseGbp   INTEGER,

    -- Contract (SoT §2.10b / §3.6t). All ISO yyyy-MM-dd so they sort as text.
    --
    -- NULL means "no contract block in the record", which is the ordinary answer for a free
    -- agent, a retired player or an official - roughly a fifth of the database - rather than
    -- a failed read. ContractExpiryDate can also be NULL on its own, for the 42.3 % of
    -- blocks whose expiry is the file's null date: FM's way of saying the deal has no end.
    --
    -- ContractSource says WHICH LAYER each date came from, because they do not all come
    -- from the same one. Two INDEPENDENT save readers refresh different halves, so the
    -- vocabulary has four values rather than two:
    --   'Import'      every date is the career-start value from people_db.dat
    --   'SaveJoined'  ContractJoinedDate is the save's CURRENT one (SaveContractReader,
    --                 cluster+102); start and expiry are still career-start
    --   'SaveTerms'   start and expiry are the save's CURRENT ones (AgreedImportanceReader,
    --                 +8 and +12 of the agreed-importance record); joined is career-start
    --   'Save'        both readers found him, so every date is current
    --
    -- ⚠️ Do not collapse this to a boolean. A row can carry a current arrival date beside a
    -- career-start expiry, and a consumer that assumes "Save means all current" will read a
    -- three-season-old expiry as this season's.
    -- Empty/NULL means no contract was found at all.
    ContractJoinedDate           TEXT,
    ContractStartDate            TEXT,
    ContractExpiryDate           TEXT,

    -- The expiry's year on its own, so "expires within N seasons" is an indexed integer
    -- comparison rather than a string function over 690,000 rows.
    ContractExpiryYear           INTEGER,

    -- Shirt number. NULL means the player has none, which the file stores as 255.
    SquadNumber                  INTEGER,

    ContractSource               TEXT COLLATE NOCASE,

    -- The tier the club agreed with him -- FM's "agreed player importance". It comes from
    -- the same record as the save's current contract start and expiry (SoT §3.6u,
    -- AgreedImportanceReader): dates at +8 and +12, tier at +16, so they arrive together or
    -- not at all. That is why a row with SquadStatus set always reads 'SaveTerms' or 'Save'.
    --
    -- ⚠️ SAVE-ONLY. No shipped database carries a negotiated tier, so this is NULL until a
    -- save is applied and stays NULL for players a save has no contract record for -- youth
    -- players on no professional deal, and anyone outside the loaded leagues.
    --
    -- ⚠️ NULL SquadStatus is NOT the same as SquadStatus = 0. Null is "no contract record
    -- was found"; 0 is FM holding a contract with no tier agreed. Never collapse them.

    -- The raw code, kept alongside the name because only 10 of the observed codes are named
    -- and the rest are real values this project cannot yet label. Storing the number means an
    -- unnamed tier is still filterable and still round-trips.
    -- Whether FM has decided this player retires at the end of the season, from the save's
    -- retirement table (SoT, RetirementReader). 1 = in the table, 0 = not in it.
    --
    -- ⚠️ NULL means NO SAVE HAS BEEN APPLIED, so nothing has been decided yet - it is not
    -- "not retiring". 0 is the real negative and only exists once a save has been read.
    -- ⚠️ 0 also covers the ~3 % of table rows whose person the index cannot resolve, so a 0
    -- is "not marked as retiring" rather than a promise. It is the right input for a gate
    -- and the wrong input for a claim about an individual.
    IsRetiring                   INTEGER,

    SquadStatus                  INTEGER,
    SquadStatusName              TEXT COLLATE NOCASE,

    CurrentAbility               INTEGER NOT NULL,
    PotentialAbility             INTEGER NOT NULL,
    PotentialAbilityMin          INTEGER NOT NULL,
    PotentialAbilityMax          INTEGER NOT NULL,
    PotentialAbilityIsRange      INTEGER NOT NULL,

    -- CurrentAbility as it stood when this row FIRST entered the database: the career-start
    -- value for the base import, the first save-applied value for a newgen. SaveApplier never
    -- overwrites it - it is the fixed point the growth percentage is measured against.
    -- NULL only transiently (a newgen mid-apply, before the growth pass runs).
    StartingCurrentAbility       INTEGER,

    -- PotentialAbility - CurrentAbility, floored at 0, kept as a real column so a scouting
    -- filter can seek on it. NULL when the potential is an unrolled range (PotentialAbility 0),
    -- where "room to grow" is not knowable - never 0, which would claim he is finished.
    GrowthLeft                   INTEGER,

    -- How much of the original growth runway is still open, 0-100:
    -- (PA - CA) / (PA - StartingCurrentAbility) * 100. 100 = has not developed since he
    -- entered the database, 0 = has reached his potential. NULL when the potential is
    -- unknown OR he entered the database already at/above it - no runway to measure.
    GrowthLeftPercentage         REAL,

    HomeReputation               INTEGER NOT NULL,
    CurrentReputation            INTEGER NOT NULL,
    WorldReputation              INTEGER NOT NULL,

    TraitMask                    INTEGER NOT NULL,
    TraitCount                   INTEGER NOT NULL,
    Traits                       TEXT,

    PosGoalkeeper                INTEGER NOT NULL,
    PosDefenderLeft              INTEGER NOT NULL,
    PosDefenderCentre            INTEGER NOT NULL,
    PosDefenderRight             INTEGER NOT NULL,
    PosWingBackLeft              INTEGER NOT NULL,
    PosWingBackRight             INTEGER NOT NULL,
    PosDefensiveMidfielder       INTEGER NOT NULL,
    PosMidfielderLeft            INTEGER NOT NULL,
    PosMidfielderCentre          INTEGER NOT NULL,
    PosMidfielderRight           INTEGER NOT NULL,
    PosAttackingMidfielderLeft   INTEGER NOT NULL,
    PosAttackingMidfielderCentre INTEGER NOT NULL,
    PosAttackingMidfielderRight  INTEGER NOT NULL,
    PosStriker                   INTEGER NOT NULL,

    Crossing                     INTEGER NOT NULL,
    Dribbling                    INTEGER NOT NULL,
    Finishing                    INTEGER NOT NULL,
    FirstTouch                   INTEGER NOT NULL,
    Heading                      INTEGER NOT NULL,
    LongShots                    INTEGER NOT NULL,
    Marking                      INTEGER NOT NULL,
    Passing                      INTEGER NOT NULL,
    Tackling                     INTEGER NOT NULL,
    Technique                    INTEGER NOT NULL,

    Corners                      INTEGER NOT NULL,
    FreeKickTaking               INTEGER NOT NULL,
    LongThrows                   INTEGER NOT NULL,
    PenaltyTaking                INTEGER NOT NULL,

    Aggression                   INTEGER NOT NULL,
    Anticipation                 INTEGER NOT NULL,
    Bravery                      INTEGER NOT NULL,
    Composure                    INTEGER NOT NULL,
    Concentration                INTEGER NOT NULL,
    Decisions                    INTEGER NOT NULL,
    Determination                INTEGER NOT NULL,
    Flair                        INTEGER NOT NULL,
    Leadership                   INTEGER NOT NULL,
    OffTheBall                   INTEGER NOT NULL,
    Positioning                  INTEGER NOT NULL,
    Teamwork                     INTEGER NOT NULL,
    Vision                       INTEGER NOT NULL,
    WorkRate                     INTEGER NOT NULL,

    Acceleration                 INTEGER NOT NULL,
    Agility                      INTEGER NOT NULL,
    Balance                      INTEGER NOT NULL,
    JumpingReach                 INTEGER NOT NULL,
    NaturalFitness               INTEGER NOT NULL,
    Pace                         INTEGER NOT NULL,
    Stamina                      INTEGER NOT NULL,
    Strength                     INTEGER NOT NULL,

    AerialReach                  INTEGER NOT NULL,
    CommandOfArea                INTEGER NOT NULL,
    Communication                INTEGER NOT NULL,
    Eccentricity                 INTEGER NOT NULL,
    Handling                     INTEGER NOT NULL,
    Kicking                      INTEGER NOT NULL,
    PunchingTendency             INTEGER NOT NULL,
    RushingOutTendency           INTEGER NOT NULL,
    Throwing                     INTEGER NOT NULL,
    OneOnOnes                    INTEGER NOT NULL,
    Reflexes                     INTEGER NOT NULL,

    Adaptability                 INTEGER NOT NULL,
    Ambition                     INTEGER NOT NULL,
    Loyalty                      INTEGER NOT NULL,
    Pressure                     INTEGER NOT NULL,
    Professionalism              INTEGER NOT NULL,
    Sportsmanship                INTEGER NOT NULL,
    Temperament                  INTEGER NOT NULL,
    Controversy                  INTEGER NOT NULL,

    -- Whether the eight personality columns above are a save's current values or the
    -- career-start ones. NULL means no save located his bio block with a plausible
    -- personality run, so they are people_db's (zeros for 37.83 % of rows); 'save' means a
    -- save supplied them. Same retention contract as WageSource - see LocatorRetention.
    PersonalitySource            TEXT COLLATE NOCASE,

    Consistency                  INTEGER NOT NULL,
    ImportantMatches             INTEGER NOT NULL,
    InjuryProneness              INTEGER NOT NULL,
    Dirtiness                    INTEGER NOT NULL,
    Versatility                  INTEGER NOT NULL,

    LeftFoot                     INTEGER NOT NULL,
    RightFoot                    INTEGER NOT NULL,

    -- 1 when the save gave this player a live record, i.e. FM instantiated him because his
    -- league is loaded in this career. Defaults to 0, so a base-only database (no save
    -- applied) correctly reports nobody as loaded rather than everybody.
    --
    -- This is a RELEVANCE flag, not a data-quality one. The base database holds full
    -- attributes for ~64,800 players while a typical career loads ~14,000, so most rows with
    -- IsInLoadedLeague = 0 still carry real, usable career-start data. Default views to 1;
    -- do not delete the rest.
    IsInLoadedLeague             INTEGER NOT NULL DEFAULT 0,

    -- Appearance. Nullable on purpose: FM stores hair colour and skin tone only as
    -- overrides, so NULL means "the default for this ethnicity", not "unknown".
    Ethnicity                    INTEGER,
    HairColour                   INTEGER,
    HairLength                   INTEGER,
    SkinTone                     INTEGER,
    BodyType                     INTEGER,
    WeightKg                     INTEGER,
    AppearanceFlags              INTEGER,

    -- From the person's appearance block in the save.
    -- AppearanceGenerated is 1 when the block holds FM's roll - including a roll that landed on the
    -- reset values (0, 0, 0, 3) - and 0 only when FM's uid-seeded rolls prove the face was never
    -- rolled (FaceRolls.ProvablyUnrolled; such a person gets a photo or silhouette in FM, never a
    -- generated face). NULL when no block was read. Not block byte +0x64, which is the first-language
    -- index. Ethnicity, SkinTone and HairLength come from the block
    -- too where one is read. EyeColour and
    -- FacialHairColour are filled only when it is 1. When it is 0, FacialHairLength and FaceDetail
    -- hold FM's uid-seeded rolls on the save's in-game date (FaceRolls), which are exact, so they
    -- move with age from one apply to the next. FacialHairColour is as STORED - FM shows a stored 3
    -- as 0 or 2 for a young player, and that override belongs to whoever renders the face.
    -- HairColourGroup is the native 1-18 group FM draws hair from (not HairColour's 0-6 codes),
    -- filled for every block, rolled or not, also as stored: FM shows groups 6, 17 and 18 as
    -- Brown or Black for a young player.
    AppearanceGenerated          INTEGER,
    EyeColour                    INTEGER,
    FacialHairLength             INTEGER,
    FacialHairColour             INTEGER,
    FaceDetail                   INTEGER,
    HairColourGroup              INTEGER,
    -- The native person flag word (PERSON+0x18) read beside the block: 0x08 full person, 0x800 hair
    -- edited (stops FM's young-player grey override), 0x1000 female. Trust only with 0x08 set.
    PersonFlags                  INTEGER,

    -- Which person in the career's player_holders this row is. FM hands a
    -- uid to a new person about 23,500 times over five ten-season careers, so everything captured per
    -- season keys on (UniqueId, HolderId). 0 until ingest has resolved the row: a file the SQL apply built.
    HolderId                     INTEGER NOT NULL DEFAULT 0,

    -- Which holder of this uid he is in this career: 0 for the first the career saw, 1 for the next, in the
    -- order their HolderIds were allocated, so a back-dated save cannot renumber anyone. Stamped by ingest
    -- beside HolderId. The face model's seed takes it (FaceRecord.ShapeSeedFor), so a boy handed a released
    -- player's uid gets a face of his own instead of his predecessor's; 0 keeps the uid's own seed.
    HolderOrdinal                INTEGER NOT NULL DEFAULT 0,

    -- The save's own name-block ids, which the holder rule compares (§2.6). Written by the decoder for an
    -- upload; NULL on a file the SQL apply built, and NULL where the save located no bio.
    FirstNameId                  INTEGER,
    SurnameId                    INTEGER,

    -- 1 when this save located the player's bio block, so the name, birth date and nation above are the
    -- save's; 0 when it did not, so they are the shipped database's or an unknown. What ingest reads to
    -- decide whether an identity can be filled from the player's holder, or he is unidentified.
    SaveBioLocated               INTEGER NOT NULL DEFAULT 0,

    -- 1 for a person the game created rather than the shipped database's. FM's own flag first: bit 0x08
    -- of PersonFlags, the person creator's mark (FmPersonFlags), wherever this save gave a flag word.
    -- About 3 % of players have none; for them, a uid in the created or
    -- pool band; a person the save added whom the career-creation changeset does not name (the
    -- changeset's own people are real players from the data update, 2,034 on Coventry Apr Post); a
    -- shared uid whose birth date contradicts the changeset; and, in an upload, a shipped or shared
    -- uid the save shows as someone else (UidClock). Not the uid
    -- band alone - the shared band holds real players too (Lamine Yamal is 2000256231) - and not
    -- AppearanceGenerated, which is 1 for 12,249 real players on coventry_v2. 8,989 of 110,882 on
    -- Coventry Apr Post. Newgens are the only players our face model draws.
    IsNewgen                     INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS save_squads (
    Id                           INTEGER PRIMARY KEY AUTOINCREMENT,
    CareerId                     INTEGER NOT NULL,
    ManagerName                  TEXT NOT NULL COLLATE NOCASE,
    ManagedClubId                INTEGER NOT NULL,
    ManagedClubName              TEXT NOT NULL COLLATE NOCASE,
    ManagedClubShortName         TEXT NOT NULL COLLATE NOCASE,
    TeamCode                     INTEGER NOT NULL,
    TeamOrder                    INTEGER NOT NULL,
    BucketKey                    TEXT NOT NULL COLLATE NOCASE,
    DisplayName                  TEXT NOT NULL COLLATE NOCASE,
    PlayerCount                  INTEGER NOT NULL,
    UNIQUE (ManagedClubId, TeamCode)
);

CREATE TABLE IF NOT EXISTS save_squad_players (
    SquadId                      INTEGER NOT NULL,
    UniqueId                     INTEGER NOT NULL,
    TeamCode                     INTEGER NOT NULL,
    BucketKey                    TEXT NOT NULL COLLATE NOCASE,
    -- The team FM has made him available for - "available for U21s / U18s" - as a team key like
    -- TeamCode (AgreedImportanceReader, +4 of his contract record). 0 when his contract names none;
    -- NULL when no contract of his was read (a youth player without a professional contract, or a
    -- career built before this was read), which means unknown, never "not available". A U21 or U18
    -- player normally names his own team here; a first-teamer naming a youth team is available to it.
    AvailableForTeamCode         INTEGER,
    PRIMARY KEY (SquadId, UniqueId),
    FOREIGN KEY (SquadId) REFERENCES save_squads(Id) ON DELETE CASCADE
);

-- FM's own per-nation transfer-value scale: the NTRv ladder, read out of server_db table 12
-- by FMDatabase.NationTransferValueBands. FM's editor hint calls it a table that "attempts to
-- bias typical transfer values for players of various reputations, so that transfers within
-- this nation in-game are more realistically represented" - a market-realism prior, and the
-- nation term a price estimate needs.
--
-- ⚠️ SPARSE BECAUSE FM IS. About half the nations set a ladder (116 on 2600, 120 on 2700). A
-- NATION THAT IS ABSENT MEANS "NONE SET", never "no market" - a consumer must fall back, not
-- read zero.
--
-- BandIndex IS FM's REPUTATION BAND (`repu`, 0-19): the slot of the stored 20-slot array the
-- amount sits in. Ground truth lands exactly - Romania's europe.dbc values at bands 10-14,
-- Türkiye's at band 9. Unset bands have no row, so a nation's bands can skip. The `crrp` enum
-- that would NAME the bands ships empty. Amounts mostly rise with the band but not strictly.
--
-- AmountGbp is POUNDS as stored, authored in euros at the database's own rate: EUR = GBP *
-- 1.15713048 in FM26, * 1.16410112 in FM27.
CREATE TABLE IF NOT EXISTS nation_transfer_value_band (
    NationId   INTEGER NOT NULL,
    BandIndex  INTEGER NOT NULL,
    AmountGbp  INTEGER NOT NULL,
    PRIMARY KEY (NationId, BandIndex)
);

-- Each club's rivalries as its own record lists them: the type-5 (kind 1, a club) entries of the club's
-- relationship list in server_db, read by FMDatabase.ClubTable. DIRECTIONAL:
-- Leeds lists Manchester United at 100, Manchester United lists Leeds at 95. Level is FM's 0-100. Class is
-- the entry's byte +8 (0-3, unnamed): FM's staff-interest formula divides a level <= 84 rivalry by 3 at
-- class 2 and by 2 at class 3. Fierce (1) is byte +14 = 2 (69 of 28,259 entries in FM27): doubled, and a
-- staff member at a club we hold as a fierce rival will not join us. The shipped database's lists; a
-- save may have moved them (not read).
CREATE TABLE IF NOT EXISTS club_rivalry (
    ClubId       INTEGER NOT NULL,
    RivalClubId  INTEGER NOT NULL,
    Level        INTEGER NOT NULL,
    Class        INTEGER NOT NULL,
    Fierce       INTEGER NOT NULL,
    PRIMARY KEY (ClubId, RivalClubId)
);
""" + "\n"
        + CreateSaveTeamCodesTable
        + CreateSaveInterestTable
        + CreateSaveMatchExposureTable
        + CreateSaveRoleRatingsTable
        + CreateSaveTrainingRecordsTable
        + CreateSaveTacticsTables
        + """
CREATE TABLE IF NOT EXISTS save_transfers (
    MoveDate                     TEXT NOT NULL,
    SeasonStartYear              INTEGER NOT NULL,
    Direction                    TEXT NOT NULL,         -- 'in' or 'out'
    Fee                          BIGINT NOT NULL,
    IsPermanent                  INTEGER NOT NULL,
    OtherClubId                  INTEGER,
    Kind                         TEXT NOT NULL,         -- transfer, contract_expired, released, left, loan
    ExitReason                   INTEGER                -- the log's 3f reason code; null unless no buyer
);
""" + """
CREATE TABLE IF NOT EXISTS save_future_transfers (
    UniqueId                     INTEGER PRIMARY KEY,
    ClubId                       INTEGER NOT NULL,      -- the club he joins
    Club                         TEXT COLLATE NOCASE,
    ClubName                     TEXT COLLATE NOCASE,
    TransferDate                 TEXT NOT NULL,         -- yyyy-MM-dd, the day he joins
    AgreedDate                   TEXT NOT NULL,         -- yyyy-MM-dd
    ContractExpiry               TEXT NOT NULL          -- yyyy-MM-dd, the contract he joins on
);
""" + """
CREATE TABLE IF NOT EXISTS save_league_history (
    CompetitionId                INTEGER,               -- null for a competition the database does not list
    CompetitionOrdinal           INTEGER NOT NULL,
    EndYear                      INTEGER NOT NULL,      -- 2029 for 2028/29
    SeasonStartYear              INTEGER NOT NULL,
    Stage                        INTEGER NOT NULL,      -- 0 a whole season; 1, 2 the halves of a split one
    Position                     INTEGER NOT NULL,
    Teams                        INTEGER NOT NULL,
    ClubId                       INTEGER,
    Played                       INTEGER,
    Won                          INTEGER NOT NULL,
    Drawn                        INTEGER NOT NULL,
    Lost                         INTEGER NOT NULL,
    GoalsFor                     INTEGER NOT NULL,
    GoalsAgainst                 INTEGER NOT NULL,
    Points                       INTEGER NOT NULL
);
"""
        + CreateSavePersonRelationshipTable
        + """
CREATE TABLE IF NOT EXISTS player_holders (
    HolderId            INTEGER PRIMARY KEY,   -- allocated by the career file; never reused, never renumbered
    UniqueId            INTEGER NOT NULL,

    FirstSeenGameDate   TEXT NOT NULL,         -- over the saves this career has ingested
    LastSeenGameDate    TEXT NOT NULL,

    -- Identity, from the sighting with the latest IdentityGameDate that had one.
    IdentityGameDate    TEXT,                  -- NULL: no sighting located a bio (unidentified)
    IdentitySource      TEXT,                  -- 'save' | 'shipped'
    Name TEXT, FirstName TEXT, Surname TEXT, CommonName TEXT, FullBirthName TEXT,
    FirstNameId INTEGER, SurnameId INTEGER,
    DateOfBirth TEXT, Gender INTEGER,
    NationId INTEGER, Nation TEXT, NationName TEXT, NationCode TEXT,
    -- The rest of the identity a newgen fill takes from his holder (COMPANION_NO_LOCAL_DB.md §5.2).
    HeightCm INTEGER, TraitMask INTEGER, TraitCount INTEGER, Traits TEXT,

    -- The live-record fields rule 2 matches on, and a last-seen summary for display.
    PotentialAbility INTEGER, IsGoalkeeper INTEGER,
    LastClubId INTEGER, LastClub TEXT, LastClubName TEXT, LastCurrentAbility INTEGER,
    LastPositionSummary TEXT,

    Conflicts           INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_player_holders_uid ON player_holders(UniqueId, FirstSeenGameDate);
""" + """
CREATE TABLE IF NOT EXISTS unidentified_players (
    UniqueId                     INTEGER PRIMARY KEY,
    HolderId                     INTEGER NOT NULL DEFAULT 0,
    FirstSeenGameDate            TEXT,
    ClubId                       INTEGER NOT NULL DEFAULT 0,
    Club                         TEXT COLLATE NOCASE,
    ClubName                     TEXT COLLATE NOCASE,
    LoanClubId                   INTEGER,
    LoanClub                     TEXT COLLATE NOCASE,
    LoanClubName                 TEXT COLLATE NOCASE,
    PositionSummary              TEXT,
    PosGoalkeeper                INTEGER, PosDefenderLeft INTEGER, PosDefenderCentre INTEGER,
    PosDefenderRight             INTEGER, PosWingBackLeft INTEGER, PosWingBackRight INTEGER,
    PosDefensiveMidfielder       INTEGER, PosMidfielderLeft INTEGER, PosMidfielderCentre INTEGER,
    PosMidfielderRight           INTEGER, PosAttackingMidfielderLeft INTEGER,
    PosAttackingMidfielderCentre INTEGER, PosAttackingMidfielderRight INTEGER, PosStriker INTEGER,
    CurrentAbility               INTEGER NOT NULL,
    PotentialAbility             INTEGER NOT NULL,
    IsGoalkeeper                 INTEGER NOT NULL,
    Gender                       INTEGER NOT NULL DEFAULT 0
);
""";

    /// <summary>
    /// Save-side tables kept in one constant and spliced into CreateTables. Each primary key fixes
    /// what a row means: one row per team code in save_team_codes, one per (player, club, band,
    /// kind) in save_player_appearances, one first appearance per (player, club), one result per
    /// (club, sequence), and one per (player, team, sequence) international entry.
    /// </summary>
    public const string CreateSaveTeamCodesTable = """
CREATE TABLE IF NOT EXISTS save_team_codes (
    TeamCode                     INTEGER PRIMARY KEY,
    ClubId                       INTEGER NOT NULL,
    Club                         TEXT COLLATE NOCASE,   -- short name, "Man Utd"
    ClubName                     TEXT COLLATE NOCASE    -- full name, "Manchester United"
);
""" + """
CREATE TABLE IF NOT EXISTS save_club_parents (
    ClubId                       INTEGER PRIMARY KEY,
    ParentClubId                 INTEGER NOT NULL
);
""" + """
CREATE TABLE IF NOT EXISTS save_player_appearances (
    UniqueId                     INTEGER NOT NULL,
    ClubId                       INTEGER NOT NULL,
    Band                         INTEGER NOT NULL,
    Kind                         INTEGER NOT NULL,
    Matches                      INTEGER NOT NULL,
    Played                       INTEGER NOT NULL,
    MinutesAvailable             INTEGER NOT NULL,
    MinutesPlayed                INTEGER NOT NULL,
    PRIMARY KEY (UniqueId, ClubId, Band, Kind)
);
""" + """
CREATE TABLE IF NOT EXISTS save_player_club_starts (
    UniqueId                     INTEGER NOT NULL,
    ClubId                       INTEGER NOT NULL,
    FirstPlayed                  TEXT NOT NULL,
    FirstKind                    INTEGER NOT NULL,
    PRIMARY KEY (UniqueId, ClubId)
);
""" + """
CREATE TABLE IF NOT EXISTS save_club_results (
    ClubId                       INTEGER NOT NULL,
    Seq                          INTEGER NOT NULL,
    ResultDate                   TEXT NOT NULL,
    Kind                         INTEGER NOT NULL,
    Bucket                       INTEGER NOT NULL,
    PRIMARY KEY (ClubId, Seq)
);
""" + """
CREATE TABLE IF NOT EXISTS save_player_internationals (
    UniqueId                     INTEGER NOT NULL,
    Team                         INTEGER NOT NULL,
    Seq                          INTEGER NOT NULL,
    Year                         INTEGER NOT NULL,
    Month                        INTEGER NOT NULL,
    Played                       INTEGER NOT NULL,
    Friendly                     INTEGER NOT NULL,
    Tournament                   INTEGER NOT NULL,
    PRIMARY KEY (UniqueId, Team, Seq)
);
""";

    /// <summary>
    /// One interest row per (team code, player). A second verdict for the same pair breaks the
    /// primary key, so an importer must replace or skip it. Interest is nullable, so a row can
    /// record a report that carries no verdict.
    /// </summary>
    public const string CreateSaveInterestTable = """
CREATE TABLE IF NOT EXISTS save_interest (
    TeamCode                     INTEGER NOT NULL,
    UniqueId                     INTEGER NOT NULL,
    Interest                     INTEGER,               -- ±100,000; NULL = no verdict
    ReportDate                   TEXT,                  -- yyyy-MM-dd
    SourceId                     INTEGER NOT NULL,
    SourceKind                   INTEGER NOT NULL,
    PRIMARY KEY (TeamCode, UniqueId)
);
""";

    /// <summary>
    /// Keyed on (player, area, setting). Area 6 is shape and reads Setting as the shape key, while
    /// areas 0-5 read it as the style setting, so the same Setting number means different things
    /// depending on Area.
    /// </summary>
    public const string CreateSaveMatchExposureTable = """
CREATE TABLE IF NOT EXISTS save_match_exposure (
    UniqueId                     INTEGER NOT NULL,
    Area                         INTEGER NOT NULL,      -- 0-5 style (storage order), 6 shape
    Setting                      INTEGER NOT NULL,      -- style setting, or the shape key
    Value                        INTEGER NOT NULL,      -- 0..10,000
    LastUpdate                   TEXT,                  -- yyyy-MM-dd; NULL = never aged
    PRIMARY KEY (UniqueId, Area, Setting)
);
""";

    /// <summary>
    /// One row per record in a player's training list, ordered by Seq. The row stores both the day
    /// of year and the record's age at the save date, so readers need not recompute age from a save
    /// date.
    /// </summary>
    public const string CreateSaveTrainingRecordsTable = """
CREATE TABLE IF NOT EXISTS save_training_records (
    UniqueId                     INTEGER NOT NULL,
    Seq                          INTEGER NOT NULL,      -- the record's place in the player's list
    Day                          INTEGER NOT NULL,      -- 0-based day of the year
    DaysAgo                      INTEGER NOT NULL,      -- age at the save date
    ShapeKey                     INTEGER NOT NULL,      -- shape key; 3212 on a style record
    Area                         INTEGER NOT NULL,      -- 0-5 style (storage order), 6 IP shape, 7 OOP shape
    SessionType                  INTEGER NOT NULL,      -- 0..4
    Setting                      INTEGER NOT NULL,      -- the style setting trained
    National                     INTEGER NOT NULL,      -- 1 = a national team's session
    IsShape                      INTEGER NOT NULL,      -- 1 = a shape record
    CoachQuality                 INTEGER NOT NULL,      -- 1..20
    LearningMedian               INTEGER NOT NULL,      -- 1..20
    WeeksAtTeam                  INTEGER NOT NULL,      -- 0..255
    PRIMARY KEY (UniqueId, Seq)
);
""";

    /// <summary>
    /// At most one row per player. It holds only FM's best in-possession and out-of-possession role
    /// ratings, each 0..200.
    /// </summary>
    public const string CreateSaveRoleRatingsTable = """
CREATE TABLE IF NOT EXISTS save_role_ratings (
    UniqueId                     INTEGER PRIMARY KEY,
    BestInPossession             INTEGER NOT NULL,      -- 0..200, FM's best IP role rating
    BestOutOfPossession          INTEGER NOT NULL       -- 0..200, the OOP one
);
""";

    /// <summary>
    /// Two tables: a tactic header whose team instructions are split over two 64-bit columns, and
    /// slots 0..10 per tactic keyed on (TacticIndex, Slot). OutOfPossessionSlot maps a slot to
    /// another slot, and 255 marks no mapping, so a reader must test for 255 before using the value
    /// as an index.
    /// </summary>
    public const string CreateSaveTacticsTables = """
CREATE TABLE IF NOT EXISTS save_tactics (
    TacticIndex                  INTEGER PRIMARY KEY,
    Name                         TEXT NOT NULL,
    TeamInstructionsLow          BIGINT NOT NULL,
    TeamInstructionsHigh         BIGINT NOT NULL
);
CREATE TABLE IF NOT EXISTS save_tactic_slots (
    TacticIndex                  INTEGER NOT NULL,
    Slot                         INTEGER NOT NULL,      -- 0..10
    InPossessionPosition         BIGINT NOT NULL,
    InPossessionRole             BIGINT NOT NULL,
    InPossessionInstructions     BIGINT NOT NULL,
    OutOfPossessionPosition      BIGINT NOT NULL,
    OutOfPossessionRole          BIGINT NOT NULL,
    OutOfPossessionInstructions  BIGINT NOT NULL,
    OutOfPossessionSlot          INTEGER NOT NULL,      -- FM's IP->OOP slot map; 255 = none
    PRIMARY KEY (TacticIndex, Slot)
);
""";

    /// <summary>
    /// Keyed on (player, place in his list), so list order survives. A row targets a person (Kind
    /// 3) or a nation (Kind 8). TargetUid is nullable because the target person may not resolve,
    /// and Type values differ by kind.
    /// </summary>
    public const string CreateSavePersonRelationshipTable = """
CREATE TABLE IF NOT EXISTS save_person_relationship (
    UniqueId                     INTEGER NOT NULL,
    Position                     INTEGER NOT NULL,      -- place in his list, from 0
    Kind                         INTEGER NOT NULL,      -- 3 person, 8 nation
    Type                         INTEGER NOT NULL,      -- person: 1 likes, 2 dislikes; nation: 9 / 14
    TargetUid                    INTEGER,               -- the person, when it resolves
    TargetNationId               INTEGER,               -- the nation
    Level                        INTEGER NOT NULL,      -- 0..100 on a like; 50+ is a friendship
    Level2                       INTEGER NOT NULL,
    Payload                      INTEGER NOT NULL,
    PRIMARY KEY (UniqueId, Position)
);
""";

    /// <summary>
    /// One row per person, so it records a single language id for each person. Per-language levels
    /// live in save_person_language_level.
    /// </summary>
    public const string CreateSavePersonLanguageTable = """
CREATE TABLE IF NOT EXISTS save_person_language (
    UniqueId                     INTEGER PRIMARY KEY,
    LanguageId                   INTEGER NOT NULL       -- FM's id: 7 English, 23 Spanish, 18 Portuguese
);
""";

    /// <summary>
    /// One level per (person, language), 0..10. Language ids are on the same scale as
    /// save_person_language.
    /// </summary>
    public const string CreateSavePersonLanguageLevelTable = """
CREATE TABLE IF NOT EXISTS save_person_language_level (
    UniqueId                     INTEGER NOT NULL,
    LanguageId                   INTEGER NOT NULL,      -- FM's id, as save_person_language
    Level                        INTEGER NOT NULL,      -- 0..10
    PRIMARY KEY (UniqueId, LanguageId)
);
""";

    /// <summary>
    /// Keyed on list position rather than nation, so a list that names the same nation twice still
    /// imports both entries.
    /// </summary>
    public const string CreateSavePersonNationFamiliarityTable = """
CREATE TABLE IF NOT EXISTS save_person_nation_familiarity (
    UniqueId                     INTEGER NOT NULL,
    Position                     INTEGER NOT NULL,      -- place in his familiarity list, from 0
    NationId                     INTEGER NOT NULL,
    Level                        INTEGER NOT NULL,      -- 0..100
    Flag                         INTEGER NOT NULL,      -- 0 or 1, not understood
    PRIMARY KEY (UniqueId, Position)
);
""";

    /// <summary>
    /// One row per player: his social group, his order within it, and the hierarchy total that
    /// tiers are ranked on. The fifteen factor values are packed into one comma-separated text
    /// column, so a reader has to split it.
    /// </summary>
    public const string CreateSaveSquadDynamicsTable = """
CREATE TABLE IF NOT EXISTS save_squad_dynamics (
    UniqueId                     INTEGER PRIMARY KEY,
    TeamCode                     INTEGER NOT NULL,
    SocialGroup                  INTEGER,               -- 0 core, 1 A, 2 B, 3 other
    GroupPosition                INTEGER,               -- FM's order within the group, from 0
    Influence                    INTEGER,               -- FM's hierarchy total; tiers are by rank of it
    Factors                      TEXT,                  -- the fifteen factor values, comma-separated
    ComputedOn                   TEXT                   -- the day FM last computed the groups
);
""";

    /// <summary>
    /// Name of the per-season percentile table. SeasonPercentileTableSql builds its DDL from
    /// SeasonPercentileColumns.
    /// </summary>
    public const string SeasonPercentileTable = "player_season_percentile";

    /// <summary>
    /// Two grouping columns followed by three blocks over the ranked season stat fields: every
    /// field's Pctl column, then every LeaguePctl, then every WeightedPctl. With N ranked fields
    /// this gives 2 + 3N columns. For a field named X the blocks hold XPctl, XLeaguePctl and
    /// XWeightedPctl, and SeasonPercentileTableSql makes each of those REAL.
    /// </summary>
    public static readonly string[] SeasonPercentileColumns =
        new[] { "PositionFamily", "DivisionId" }
            .Concat(IxreVia.Contracts.SeasonStatFields.RankedFields.Select(f => f.Name + "Pctl"))
            .Concat(IxreVia.Contracts.SeasonStatFields.RankedFields.Select(f => f.Name + "LeaguePctl"))
            .Concat(IxreVia.Contracts.SeasonStatFields.RankedFields.Select(f => f.Name + "WeightedPctl"))
            .ToArray();

    /// <summary>
    /// Indexes on player_season_attributes. EnsurePlayerAttributeSnapshotTable appends them to the
    /// table DDL, and CreateIndexes replays them.
    /// </summary>
    private static readonly string[] PlayerAttributeSnapshotIndexes =
    {
        "CREATE INDEX IF NOT EXISTS ix_psa_season ON player_season_attributes(Season);",
        "CREATE INDEX IF NOT EXISTS ix_psa_club ON player_season_attributes(ClubId, Season);",
    };

    /// <summary>
    /// The (Season, Slot) index for player_season_positions, appended to that table's DDL by
    /// EnsurePlayerSeasonPositionsTable.
    /// </summary>
    private static readonly string[] PlayerSeasonPositionsIndexes =
    {
        "CREATE INDEX IF NOT EXISTS ix_psp_season_slot ON player_season_positions(Season, Slot);",
    };

    /// <summary>
    /// Column definitions taken from the decode layer's career schema, so this class and the
    /// decoder share one list. EnsureDetailedStatsTable adds any of them that an older
    /// player_season_stats lacks.
    /// </summary>
    public static readonly (string Name, string Type)[] RingColumns = FMPlayerDb.Decode.CareerSchema.RingColumns;

    /// <summary>
    /// Shared with the career schema in the same way as RingColumns, here for the per-position list
    /// columns of player_season_stats.
    /// </summary>
    public static readonly (string Name, string Type)[] PositionListColumns = FMPlayerDb.Decode.CareerSchema.PositionListColumns;

    /// <summary>
    /// EnsureDetailedStatsTable adds this to player_season_stats as TEXT COLLATE NOCASE, so tier
    /// values compare without regard to case.
    /// </summary>
    public const string CompetitionTierColumn = "CompetitionTier";

    /// <summary>
    /// Average-rating columns from the career schema. They are the last group
    /// EnsureDetailedStatsTable's second loop walks.
    /// </summary>
    public static readonly (string Name, string Type)[] AverageRatingColumns = FMPlayerDb.Decode.CareerSchema.AverageRatingColumns;

    /// <summary>
    /// Indexes created together with player_season_stats and replayed by CreateIndexes: by season,
    /// by club and by nation. Each one ends in ScopeKey, so lookups that fix the leading columns
    /// can also narrow on scope.
    /// </summary>
    private static readonly string[] DetailedStatsIndexes =
    {
        "CREATE INDEX IF NOT EXISTS ix_pss_scope ON player_season_stats(Season, ScopeKey);",
        "CREATE INDEX IF NOT EXISTS ix_pss_club ON player_season_stats(ClubId, Season, ScopeKey);",
        "CREATE INDEX IF NOT EXISTS ix_pss_nation ON player_season_stats(NationId, Season, ScopeKey);",
    };

    /// <summary>
    /// The tables whose live column sets MissingColumns compares against ExpectedColumns. Declared
    /// above ExpectedColumns because that field's initialiser iterates it, and static fields
    /// initialise in text order.
    /// </summary>
    private static readonly string[] CheckedTables = { "players", "competitions", "clubs", "club_state" };

    /// <summary>Qualified columns a file may lack without being reported as missing.</summary>
    private static readonly HashSet<string> OptionalColumns = new(StringComparer.Ordinal)
    {
        "players.HolderOrdinal",
    };

    /// <summary>
    /// Built once during static initialisation, by running Create on an in-memory database and
    /// reading the columns back. Every static field Create touches is declared above this one; a
    /// field moved below it would still be null when this initialiser runs. An exception thrown by
    /// Create here surfaces as a type-initialisation failure on first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ExpectedColumns = BuildExpectedColumns();

    /// <summary>
    /// Every column the four adders behind EnsureComputedColumns can add, in family order: scores,
    /// join likelihood, likely price, squad fit. HasComputedColumns probes only the first entry, so
    /// this order decides which column stands for the whole set.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> ComputedColumns { get; } = [.. IxreVia.Contracts.PlayerScoreColumns.All, .. IxreVia.Contracts.JoinLikelihoodColumns.All, .. IxreVia.Contracts.LikelyPriceColumns.All, .. IxreVia.Contracts.SquadFitColumns.All];

    /// <summary>
    /// Case-insensitive set of names IsComputedColumn recognises. Besides ComputedColumns it holds
    /// retired price columns, tactical-fit and pair-average names, and match-engine peak
    /// properties. A name can therefore count as computed without EnsureComputedColumns ever adding
    /// it as a column.
    /// </summary>
    private static readonly HashSet<string> ComputedNames = new(
        ComputedColumns.Select(c => c.Name)
            .Concat(IxreVia.Contracts.LikelyPriceColumns.Retired)
            .Concat(IxreVia.Contracts.TacticalFitColumns.Names)
            .Concat(IxreVia.Contracts.PairAverageColumns.Names)
            .Concat(IxreVia.Contracts.MatchEngineScoreColumns.PeakProperties),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>The columns that moved from <c>clubs</c> to <c>club_state</c>.</summary>
    private static readonly string[] ClubStateMovedColumns =
        { "DivisionId", "DivisionSeason", "DivisionSource", "Reputation", "BalanceGbp" };

    /// <summary>
    /// Player columns that EnsureLoanAndSaveValueColumns adds to older files. Their types mirror
    /// the CreateTables declarations, so an upgraded file and a fresh one end up with matching
    /// column types.
    /// </summary>
    private static readonly (string Name, string Type)[] LoanAndSaveValueColumns =
    {
        ("LoanClubId", "INTEGER"),
        ("LoanClub", "TEXT COLLATE NOCASE"),
        ("LoanClubName", "TEXT COLLATE NOCASE"),
        ("SaveTransferValueGbp", "INTEGER"),
    };

    /// <summary>
    /// Appearance-block columns that EnsureAppearanceBlockColumns adds to older files, all INTEGER
    /// as CreateTables declares them. PersonFlags is among them, and EnsureNewgenColumn checks for
    /// it when choosing its rule.
    /// </summary>
    private static readonly (string Name, string Type)[] AppearanceBlockColumns =
    {
        ("AppearanceGenerated", "INTEGER"),
        ("EyeColour", "INTEGER"),
        ("FacialHairLength", "INTEGER"),
        ("FacialHairColour", "INTEGER"),
        ("FaceDetail", "INTEGER"),
        ("HairColourGroup", "INTEGER"),
        ("PersonFlags", "INTEGER"),
    };

    /// <summary>
    /// Run by EnsureImportLogTable, which both Create and EnsureCurrentSchema call. Detail defaults
    /// to an empty JSON object, so a row written without detail still holds a well-formed object.
    /// </summary>
    public const string ImportLogTableSql = """
CREATE TABLE IF NOT EXISTS import_log (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    CareerId     INTEGER NOT NULL,
    SaveName     TEXT NOT NULL,
    SavePath     TEXT NOT NULL,
    SaveGameDate TEXT NOT NULL,
    Mode         TEXT NOT NULL,   -- 'full' | 'incremental'
    AppliedUtc   TEXT NOT NULL,
    DurationMs   INTEGER NOT NULL,
    Detail       TEXT NOT NULL DEFAULT '{}'
);
""";

    /// <summary>
    /// Table names owned by the decode layer's career schema, exposed here so callers of this class
    /// need not reach into that layer.
    /// </summary>
    public static IReadOnlyList<string> PermitTables => FMPlayerDb.Decode.CareerSchema.PermitTables;

    /// <summary>
    /// Creates the permit tables and then their indexes. All the DDL uses IF NOT EXISTS, so a
    /// second call changes nothing. The tables go first because each index statement names one of
    /// them.
    /// </summary>
    public static void EnsurePermitTables(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The whole CreatePermitTables text goes through one command, and Microsoft.Data.Sqlite
        // runs each statement in it in turn.
        using (var create = connection.CreateCommand())
        {
            create.CommandText = CreatePermitTables;
            create.ExecuteNonQuery();
        }

        // Each index statement runs as its own command, after the tables exist.
        foreach (var definition in PermitIndexes)
        {
            using var index = connection.CreateCommand();
            index.CommandText = definition;
            index.ExecuteNonQuery();
        }
    }

    /// <summary>Adds any imported, work-permit or registration column an older file lacks.</summary>
    public static int EnsureEligibilityColumns(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Reads the live players columns once into a case-insensitive set, so a column already
        // present under a different letter case counts as present.
        var present = ReadPlayerColumns(connection);
        var added = 0;
        // Walks the imported, work-permit and registration column lists in that order. HashSet.Add
        // returns false for a name already in the set. That both skips columns the file has and
        // stops a name appearing in two lists from being added twice, which SQLite would reject as
        // a duplicate column.
        foreach (var (name, type) in FMPlayerDb.Decode.CareerSchema.ImportedPlayerColumns
            .Concat(IxreVia.Contracts.WorkPermitColumns.All)
            .Concat(IxreVia.Contracts.RegistrationColumns.All))
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            // ADD COLUMN appends at the end of players, so an upgraded file's column order can
            // differ from a fresh one. The filter and names rebuilds address columns by name, so
            // they are unaffected.
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        // The number of columns actually added; 0 means the file already had them all.
        return added;
    }

    /// <summary>Deletes the eligibility rows of players no longer in <c>players</c>.</summary>
    public static long PruneEligibilityOrphans(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Sums the rows deleted across all four tables, which is why it is a long.
        long deleted = 0;
        // The four per-player tables keyed by UniqueId. Each must already exist, because SQLite
        // fails a DELETE on a missing table; EnsurePermitTables creates them.
        foreach (var table in new[] { "player_second_nation", "player_settled_status", "player_division_games", "player_league_seasons" })
        {
            using var delete = connection.CreateCommand();
            // When the caller has a transaction open on this connection it must be passed here,
            // because Microsoft.Data.Sqlite rejects a command that is not enlisted in the
            // connection's active transaction.
            delete.Transaction = transaction;
            // A row survives only while some players row has the same UniqueId. For example, after
            // a rebuild drops player 42, his second-nation, settled-status, division-games and
            // league-season rows are all deleted.
            delete.CommandText = $"DELETE FROM {table} WHERE NOT EXISTS (SELECT 1 FROM players p WHERE p.UniqueId = {table}.UniqueId)";
            deleted += delete.ExecuteNonQuery();
        }

        return deleted;
    }

    /// <summary>
    /// The player_season_stats DDL from the decode layer. EnsureDetailedStatsTable appends its
    /// indexes to this text.
    /// </summary>
    public static string CreateDetailedStatsTable => DetailedStatsTable();

    /// <summary>
    /// Forwards to the career schema so this class and the decoder build the same table.
    /// </summary>
    private static string DetailedStatsTable() => FMPlayerDb.Decode.CareerSchema.CreateDetailedStatsTable;

    /// <summary>
    /// Creates the percentile table from SeasonPercentileTableSql if absent. It is called at the
    /// end of EnsureDetailedStatsTable, so every path that ensures the stats table gets this table
    /// too.
    /// </summary>
    public static void EnsureSeasonPercentileTable(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var create = connection.CreateCommand();
        create.CommandText = SeasonPercentileTableSql;
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds the percentile DDL from SeasonPercentileColumns on each read. Rows are keyed on
    /// (PlayerUniqueId, Season, HolderId), and HolderId defaults to 0, the same unresolved value
    /// players uses. The table is WITHOUT ROWID, so the primary key is its storage order.
    /// </summary>
    public static string SeasonPercentileTableSql
    {
        get
        {
            // Each column becomes one padded line. Joining the lines with a comma and newline
            // gives the body that sits between the fixed leading columns and the primary key
            // clause.
            var columns = string.Join(",\n", SeasonPercentileColumns.Select(name =>
            {
                // PositionFamily is text and DivisionId an integer id. Any other name, such as
                // XPctl for a ranked field X, falls to the default arm and becomes REAL.
                var type = name switch
                {
                    "PositionFamily" => "TEXT",
                    "DivisionId" => "INTEGER",
                    _ => "REAL",
                };
                // The -28 alignment pads each name to 28 characters so the generated SQL lines up;
                // it has no effect on the schema.
                return $"    {name,-28} {type}";
            }));

            // CREATE TABLE IF NOT EXISTS leaves an existing percentile table as it stands, so
            // names newly added to SeasonPercentileColumns only become columns in files that do
            // not have the table yet.
            return $@"CREATE TABLE IF NOT EXISTS {SeasonPercentileTable} (
    PlayerUniqueId               INTEGER NOT NULL,
    HolderId                     INTEGER NOT NULL DEFAULT 0,
    Season                       TEXT    NOT NULL,
{columns},
    PRIMARY KEY (PlayerUniqueId, Season, HolderId)
) WITHOUT ROWID;";
        }
    }

    /// <summary>
    /// The snapshot table DDL from the career schema. EnsurePlayerAttributeSnapshotTable appends
    /// its two indexes to it.
    /// </summary>
    public static string CreatePlayerAttributeSnapshotTable => FMPlayerDb.Decode.CareerSchema.CreatePlayerAttributeSnapshotTable;

    /// <summary>
    /// Creates player_season_attributes with its indexes if absent, then adds any snapshot column
    /// an existing table lacks. Older files thus reach the current column set without a rebuild.
    /// </summary>
    public static void EnsurePlayerAttributeSnapshotTable(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using (var create = connection.CreateCommand())
        {
            // string.Concat joins the index statements, each already ending in a semicolon, onto
            // the table DDL, so one command creates the table and its indexes. The table statement
            // comes first because the indexes name it.
            create.CommandText = CreatePlayerAttributeSnapshotTable + string.Concat(PlayerAttributeSnapshotIndexes);
            create.ExecuteNonQuery();
        }

        // The column check runs after creation. A freshly created table reports every column, so
        // on a new file the loop adds nothing.
        var present = ReadColumns(connection, "player_season_attributes");
        foreach (var (name, type) in IxreVia.Contracts.PlayerAttributeSnapshotColumns.All)
        {
            // Only names missing from the live table are altered in, each with the type its
            // contract entry declares.
            if (present.Contains(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE player_season_attributes ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Per-season position list: one row per (player, season, stint, slot, holder). The holder
    /// comes last in the key, as in the other per-season tables, so a reused uid's holders keep
    /// separate rows.
    /// </summary>
    public static string CreatePlayerSeasonPositionsTable => """
CREATE TABLE IF NOT EXISTS player_season_positions (
    PlayerUniqueId               INTEGER NOT NULL,
    HolderId                     INTEGER NOT NULL DEFAULT 0,
    Season                       TEXT NOT NULL,

    -- Which of this player's runs this list came from, exactly as on player_season_stats.
    Stint                        INTEGER NOT NULL DEFAULT 0,

    -- FM's position enum: 0 GK, 1 SW, 2 DL, 3 DC, 4 DR, 5 DM, 6 ML, 7 MC, 8 MR, 9 AML,
    -- 10 AMC, 11 AMR, 12 ST, 13 WBL, 14 WBR - the order of the fifteen positional
    -- familiarities in the player record. Position is its short name, from
    -- DetailedStatsReader.PositionSlots, denormalised so the table reads without a map.
    Slot                         INTEGER NOT NULL,
    Position                     TEXT NOT NULL COLLATE NOCASE,

    -- Provenance, and the guard on overwriting: a later save wins, an earlier one is ignored.
    GameDate                     TEXT NOT NULL,

    -- Over a complete list these sum to the run's CountedAppearances. They often do not:
    -- the list covers the whole season on 18-45 % of the rows an analysis fits, by career.
    Games                        INTEGER NOT NULL,
    Goals                        INTEGER NOT NULL,
    Assists                      INTEGER NOT NULL,

    -- Keepers only. FM stores the games count here on 99.9 % of outfield entries.
    CleanSheets                  INTEGER NOT NULL,

    -- The unidentified additive statistic at record +2, split by position.
    AdditiveStat                 INTEGER NOT NULL,

    PRIMARY KEY (PlayerUniqueId, Season, Stint, Slot, HolderId)
);
""";

    /// <summary>
    /// Creates player_season_positions and its (Season, Slot) index in one command. Unlike the
    /// stats and snapshot tables, no columns are added to a table that already exists.
    /// </summary>
    public static void EnsurePlayerSeasonPositionsTable(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var create = connection.CreateCommand();
        create.CommandText = CreatePlayerSeasonPositionsTable + string.Concat(PlayerSeasonPositionsIndexes);
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates player_season_stats and its indexes if absent, brings an existing table up to the
    /// current column set, then ensures the percentile table. Both Create and EnsureCurrentSchema
    /// call it.
    /// </summary>
    public static void EnsureDetailedStatsTable(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using (var create = connection.CreateCommand())
        {
            // For a file that already has the table, the index statements run before any column is
            // added. They therefore need Season, ScopeKey, ClubId and NationId to be present
            // already.
            create.CommandText = CreateDetailedStatsTable + string.Concat(DetailedStatsIndexes);
            create.ExecuteNonQuery();
        }

        // One case-insensitive read of the live columns serves both loops below.
        var present = ReadColumns(connection, "player_season_stats");
        // Detailed stat columns are always added as plain INTEGER. The type carried in each list
        // entry is discarded here.
        foreach (var (name, _) in DetailedStatColumns.All)
        {
            if (present.Contains(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE player_season_stats ADD COLUMN " + name + " INTEGER;";
            alter.ExecuteNonQuery();
        }

        // Then come the ring, position-list, competition-tier and average-rating columns, each
        // with its own declared type. CompetitionTier is appended as a fixed entry between the
        // position lists and the average ratings.
        foreach (var (name, type) in RingColumns
            .Concat(PositionListColumns)
            .Append((CompetitionTierColumn, "TEXT COLLATE NOCASE"))
            .Concat(AverageRatingColumns))
        {
            if (present.Contains(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE player_season_stats ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
        }

        // Chained here so any caller that ensures the stats table also gets the percentile table
        // it feeds.
        EnsureSeasonPercentileTable(connection);
    }

    /// <summary>Fills <c>StartingCurrentAbility</c> where unset and brings both growth columns up to date,
    /// returning how many rows the second statement changed.</summary>
    public static int RefreshGrowthColumns(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Both statements run in this one command, and their order matters. The percentage divides
        // by StartingCurrentAbility, which is NULL on a new row until the first statement fills
        // it.
        using var update = connection.CreateCommand();
        // Enlists in the caller's transaction when one is passed, which Microsoft.Data.Sqlite
        // requires while a transaction is open on the connection.
        update.Transaction = transaction;
        // The first statement fixes the baseline once, since it fills only NULLs. The second
        // recomputes both columns and writes only rows whose stored value differs, using IS NOT so
        // that NULL compares as a value. Example: PA 150, CA 120, start 100 gives GrowthLeft 30
        // and 100*30/50 = 60 %. PA 0 gives NULL for both columns. A start of 150 against PA 150
        // gives a NULL percentage. CA 160 against PA 150 clamps both columns to 0.
        update.CommandText = """
UPDATE players SET StartingCurrentAbility = CurrentAbility
 WHERE StartingCurrentAbility IS NULL;

UPDATE players SET
    GrowthLeft = CASE WHEN PotentialAbility > 0
        THEN MAX(PotentialAbility - CurrentAbility, 0) END,
    GrowthLeftPercentage = CASE WHEN PotentialAbility > 0
            AND PotentialAbility > StartingCurrentAbility
        THEN MIN(100.0, MAX(0.0,
            100.0 * (PotentialAbility - CurrentAbility)
                  / (PotentialAbility - StartingCurrentAbility))) END
 WHERE GrowthLeft IS NOT (CASE WHEN PotentialAbility > 0
            THEN MAX(PotentialAbility - CurrentAbility, 0) END)
    OR GrowthLeftPercentage IS NOT (CASE WHEN PotentialAbility > 0
                AND PotentialAbility > StartingCurrentAbility
            THEN MIN(100.0, MAX(0.0,
                100.0 * (PotentialAbility - CurrentAbility)
                      / (PotentialAbility - StartingCurrentAbility))) END);
""";
        return update.ExecuteNonQuery();
    }

    /// <summary>Derives <c>WeightKg</c> from height and body type, returning how many rows changed.</summary>
    public static int RefreshWeightColumn(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Weight in kilograms is HeightCm squared times a per-body-type factor, divided by 10,000
        // and truncated by the integer cast. Example: 180 cm at body type 3 gives 32,400 * 23.5 /
        // 10,000 = 76.14, stored as 76. Body type 5 takes 29.5 through ELSE. A zero height, or a
        // body type outside 1-5, gives NULL.
        const string weight = """
CASE WHEN HeightCm > 0 AND BodyType BETWEEN 1 AND 5
      THEN CAST(HeightCm * HeightCm
                * (CASE BodyType WHEN 1 THEN 19.0 WHEN 2 THEN 20.5 WHEN 3 THEN 23.5
                                 WHEN 4 THEN 26.5 ELSE 29.5 END)
                / 10000.0 AS INTEGER) END
""";

        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The same expression is spliced into both SET and WHERE, so only rows whose stored weight
        // differs are written and counted. IS NOT treats NULL on either side as a value, so a row
        // going from 76 to NULL is counted too.
        update.CommandText = $"UPDATE players SET WeightKg = ({weight}) WHERE WeightKg IS NOT ({weight});";
        return update.ExecuteNonQuery();
    }

    private static HashSet<string> ReadColumns(SqliteConnection connection, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var select = connection.CreateCommand();
        select.CommandText = "SELECT name FROM pragma_table_info($table);";
        select.Parameters.AddWithValue("$table", table);
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    /// <summary>
    /// Builds a new file, or tops up an existing one, because every statement it runs is IF NOT
    /// EXISTS, a guarded ALTER or a replacing insert. It is also what ExpectedColumns runs on an
    /// in-memory database, so whatever it creates defines the expected columns.
    /// </summary>
    public static void Create(SqliteConnection connection)
    {
        using var create = connection.CreateCommand();
        // CreateTables must run first. The steps below alter players, and the meta insert at the
        // end needs the meta table that this DDL creates.
        create.CommandText = CreateTables;
        create.ExecuteNonQuery();

        // Besides player_season_stats, this step also creates the percentile table.
        EnsureDetailedStatsTable(connection);
        EnsurePlayerAttributeSnapshotTable(connection);
        EnsurePermitTables(connection);
        // Runs once players exists and adds whichever imported, work-permit and registration
        // columns CreateTables does not already declare.
        EnsureEligibilityColumns(connection);
        EnsureImportLogTable(connection);

        using var meta = connection.CreateCommand();
        // INSERT OR REPLACE on the primary key Key, so repeated calls leave exactly one
        // SchemaVersion row holding the current value.
        meta.CommandText = "INSERT OR REPLACE INTO meta (Key, Value) VALUES ('SchemaVersion', $v);";
        meta.Parameters.AddWithValue("$v", SchemaVersion);
        meta.ExecuteNonQuery();
    }

    /// <summary>
    /// The players column names this build creates, as ExpectedColumns recorded them from the
    /// in-memory database.
    /// </summary>
    public static IReadOnlyList<string> PlayerColumns => ExpectedColumns["players"];

    /// <summary>
    /// The competitions column names this build creates.
    /// </summary>
    public static IReadOnlyList<string> CompetitionColumns => ExpectedColumns["competitions"];

    /// <summary>
    /// The clubs column names this build creates, after the club-state split.
    /// </summary>
    public static IReadOnlyList<string> ClubColumns => ExpectedColumns["clubs"];

    public static IReadOnlyList<string> MissingColumns(SqliteConnection connection) =>
        MissingColumns(table => ReadColumns(connection, table));

    /// <summary>Every expected column of the checked tables that is absent, as <c>table.column</c>.</summary>
    public static IReadOnlyList<string> MissingColumns(Func<string, IReadOnlySet<string>> readColumns)
    {
        ArgumentNullException.ThrowIfNull(readColumns);

        var missing = new List<string>();
        // For each checked table, every expected column the reader does not report is listed as
        // table.column, unless it appears in OptionalColumns. Example: a players table lacking
        // HolderOrdinal and WageSource yields only players.WageSource. A missing clubs table reads
        // as an empty set, so every clubs column is reported.
        foreach (var table in CheckedTables)
        {
            var present = readColumns(table);
            missing.AddRange(ExpectedColumns[table]
                .Where(column => !present.Contains(column))
                .Select(column => table + "." + column)
                .Where(qualified => !OptionalColumns.Contains(qualified)));
        }

        return missing;
    }

    /// <summary>The columns this build creates, read off a fresh in-memory database.</summary>
    private static IReadOnlyDictionary<string, string[]> BuildExpectedColumns()
    {
        // A private in-memory database, disposed when the method returns, so building the expected
        // sets never touches a real file.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // Create runs in full here, so every column it adds, including those from the contract
        // lists, becomes an expected column.
        Create(connection);
        // Only the checked tables are recorded, keyed with ordinal comparison, so lookups must use
        // the exact lowercase table names.
        return CheckedTables.ToDictionary(
            table => table,
            table => ReadColumns(connection, table).ToArray(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Shorthand used by every adder that alters players.
    /// </summary>
    private static HashSet<string> ReadPlayerColumns(SqliteConnection connection) =>
        ReadColumns(connection, "players");

    /// <summary>
    /// Case-insensitive lookup in ComputedNames.
    /// </summary>
    public static bool IsComputedColumn(string name) => ComputedNames.Contains(name);


    /// <summary>
    /// Runs the four score-family adders in sequence and returns their summed count. Each adder
    /// reads the live column set for itself, so none depends on the others having run.
    /// </summary>
    public static int EnsureComputedColumns(SqliteConnection connection) =>
        EnsureScoreColumns(connection) + EnsureJoinLikelihoodColumns(connection)
        + EnsureLikelyPriceColumns(connection) + EnsureSquadFitColumns(connection);

    /// <summary>Whether the players table already carries the computed columns.</summary>
    public static bool HasComputedColumns(IReadOnlySet<string> playerColumns) =>
        ComputedColumns.Count == 0 || playerColumns.Contains(ComputedColumns[0].Name);

    /// <summary>Adds any score column an older file lacks, returning how many were added.</summary>
    public static int EnsureScoreColumns(SqliteConnection connection)
    {
        // Same add-if-absent pattern as the other adders: HashSet.Add both detects an existing
        // column and keeps a repeated name from being altered in twice.
        var present = ReadPlayerColumns(connection);
        var added = 0;
        foreach (var (name, type) in IxreVia.Contracts.PlayerScoreColumns.All)
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        return added;
    }

    /// <summary>Replaces <c>player_projection</c> with an empty table of the given attribute columns.</summary>
    public static void CreateProjectionTable(SqliteConnection connection, IReadOnlyList<string> attributes)
    {
        // The check runs before anything is dropped, so an empty attribute list throws and leaves
        // any existing projection table untouched.
        if (attributes.Count == 0)
        {
            throw new ArgumentException("A projection table with no attribute columns would hold nothing.", nameof(attributes));
        }

        using var create = connection.CreateCommand();
        // Drop and create run in one command, so the previous projection rows are discarded and
        // the new table starts empty. RebuildFilterTables copies from it only while it exists.
        create.CommandText = "DROP TABLE IF EXISTS player_projection;\n" + ProjectionTableSql(attributes);
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the projection DDL. The fixed columns come first: identity, position, the ability
    /// range and the projected height. Then one INTEGER NOT NULL column per attribute, then one per
    /// projected score. Every projected name is mapped through PlayerProjectionColumns.Max.
    /// </summary>
    public static string ProjectionTableSql(IReadOnlyList<string> attributes)
    {
        if (attributes.Count == 0)
        {
            throw new ArgumentException("A projection table with no attribute columns would hold nothing.", nameof(attributes));
        }

        // Attribute columns are always INTEGER NOT NULL, while each projected score keeps the type
        // its contract declares.
        var columns = string.Join(
            ",\n                ",
            attributes
                .Select(a => $"{IxreVia.Contracts.PlayerProjectionColumns.Max(a),-28} INTEGER NOT NULL")
                .Concat(IxreVia.Contracts.PlayerScoreColumns.AllProjected.Select(
                    score => $"{IxreVia.Contracts.PlayerProjectionColumns.Max(score.Item1),-28} {score.Item2}")));

        // UniqueId is the integer primary key, the same key RebuildFilterTable uses when it copies
        // this table into player_projection_filter.
        return $@"CREATE TABLE player_projection (
    {"UniqueId",-28} INTEGER PRIMARY KEY,
    {"Position",-28} TEXT NOT NULL,
    {"FromAbility",-28} INTEGER NOT NULL,
    {"ToAbility",-28} INTEGER NOT NULL,
    {IxreVia.Contracts.PlayerProjectionColumns.Max("HeightCm"),-28} INTEGER NOT NULL,
    {columns},
    {"ProjectionInputKey",-28} BIGINT,
    {"ProjectionModel",-28} TEXT
);";
    }

    /// <summary>
    /// Rebuilds the filter table, its indexes and the names table off <c>players</c>, and the projection
    /// filter table where <c>player_projection</c> exists, then analyzes the filter tables.
    /// </summary>
    public static void RebuildFilterTables(SqliteConnection connection, Action<string>? progress = null)
    {
        // The progress callback may be null. When given, it receives the name of each table or
        // step as that step starts.
        progress?.Invoke(FilterTable);

        // players feeds the main filter table with column names unchanged; the identity lambda is
        // the name mapping.
        RebuildFilterTable(connection, FilterTable, "players", "UniqueId", column => column);
        // Indexes are built right after this rebuild, because dropping the old table also dropped
        // its indexes and the renamed table starts with none.
        CreateFilterIndexes(connection, progress);

        progress?.Invoke(NamesTable);
        RebuildNamesTable(connection);

        // Only the tables rebuilt in this call are analyzed below.
        var filteredTables = new List<string> { FilterTable };

        // The projection filter is rebuilt only when player_projection exists in the file.
        if (TableExists(connection, "player_projection"))
        {
            progress?.Invoke(ProjectionFilterTable);
            // Each filter column name is mapped through PlayerProjectionColumns.Max to its
            // counterpart in player_projection. Names with no INTEGER or REAL counterpart there
            // are left out of the projection filter.
            RebuildFilterTable(
                connection,
                ProjectionFilterTable,
                "player_projection",
                "UniqueId",
                IxreVia.Contracts.PlayerProjectionColumns.Max);
            filteredTables.Add(ProjectionFilterTable);
        }

        // Fresh statistics for the planner on the rebuilt tables.
        progress?.Invoke("ANALYZE");
        foreach (var table in filteredTables)
        {
            using var analyze = connection.CreateCommand();
            analyze.CommandText = $"ANALYZE {table};";
            analyze.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Drops the filter, projection filter and names tables in one command, together with any
    /// _building table that an interrupted rebuild left behind. DropIndexes calls it first.
    /// </summary>
    public static void DropFilterTables(SqliteConnection connection)
    {
        using var drop = connection.CreateCommand();
        drop.CommandText = $@"DROP TABLE IF EXISTS {FilterTable};
DROP TABLE IF EXISTS {FilterTable}_building;
DROP TABLE IF EXISTS {ProjectionFilterTable};
DROP TABLE IF EXISTS {ProjectionFilterTable}_building;
DROP TABLE IF EXISTS {NamesTable};
DROP TABLE IF EXISTS {NamesTable}_building;";
        drop.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies <see cref="NameColumns"/> off <c>players</c> into the names table, or drops it where
    /// <c>players</c> lacks one of them.
    /// </summary>
    private static void RebuildNamesTable(SqliteConnection connection)
    {
        // Built under a _building name and renamed into place, as the filter tables are.
        var building = NamesTable + "_building";
        // Column types are read only to test which columns exist; the types themselves are not
        // used here.
        var types = ReadColumnTypes(connection, "players");

        // If any of the three name columns is missing from players, both the table and any
        // leftover build are dropped, so no names table with missing columns survives.
        if (!NameColumns.All(types.ContainsKey))
        {
            using var drop = connection.CreateCommand();
            drop.CommandText = $"DROP TABLE IF EXISTS {NamesTable}; DROP TABLE IF EXISTS {building};";
            drop.ExecuteNonQuery();
            return;
        }

        var list = string.Join(", ", NameColumns);
        using var rebuild = connection.CreateCommand();
        // Drops any stale build, creates it, fills it from every players row, drops the old table,
        // then renames the build. The copied columns take NOCASE collation from NamesTableSql.
        rebuild.CommandText = $@"DROP TABLE IF EXISTS {building};

{NamesTableSql(building)}

INSERT INTO {building} (UniqueId, {list})
SELECT UniqueId, {list} FROM players;

DROP TABLE IF EXISTS {NamesTable};
ALTER TABLE {building} RENAME TO {NamesTable};";
        rebuild.ExecuteNonQuery();
    }

    /// <summary>
    /// DDL for a names table under the given name: UniqueId as integer primary key and each name
    /// column as TEXT COLLATE NOCASE. Searches on it therefore ignore case whatever collation
    /// players declared.
    /// </summary>
    public static string NamesTableSql(string name)
    {
        var columns = string.Join(
            ",\n                ", NameColumns.Select(c => $"{c,-32} TEXT COLLATE NOCASE"));

        return $@"CREATE TABLE {name} (
    UniqueId                         INTEGER PRIMARY KEY,
    {columns}
);";
    }

    /// <summary>
    /// DDL for a filter table: the key as integer primary key, then each column with the type read
    /// from its source. The INSERT in RebuildFilterTable names its columns explicitly, so column
    /// order here does not affect the copy.
    /// </summary>
    public static string FilterTableSql(string name, string key, IReadOnlyList<(string Name, string Type)> columns)
    {
        var definitions = string.Join(
            ",\n                ", columns.Select(c => $"{c.Name,-32} {c.Type}"));

        return $@"CREATE TABLE {name} (
    {key,-32} INTEGER PRIMARY KEY,
    {definitions}
);";
    }

    /// <summary>
    /// Copies the numeric filter columns of source into the table called name. sourceName maps a
    /// filter column name to the source's spelling, and that mapped name also becomes the target
    /// column name.
    /// </summary>
    private static void RebuildFilterTable(
        SqliteConnection connection,
        string name,
        string source,
        string key,
        Func<string, string> sourceName)
    {
        // Declared types, upper-cased and keyed by exact-case name, so a mapped name has to match
        // the source's spelling exactly.
        var types = ReadColumnTypes(connection, source);

        // Keeps a column only when the source has it and declares it exactly INTEGER or REAL.
        // Example: Name (TEXT) is dropped and CurrentAbility (INTEGER) is kept. A source lacking a
        // score column simply yields a narrower table.
        var kept = FilterColumns
            .Select(sourceName)
            .Where(column => types.TryGetValue(column, out var type)
                && (type == "INTEGER" || type == "REAL"))
            .Select(column => (Name: column, types[column]))
            .ToArray();

        // The same list names the columns on both sides of the INSERT ... SELECT, so each value
        // lands in the column of the same name.
        var list = string.Join(", ", kept.Select(c => c.Name));

        // Built beside its target and renamed into place, so the old table stays whole until the new
        // one is complete.
        var building = name + "_building";
        using var filter = connection.CreateCommand();
        // The key column is copied unchanged, so filter rows line up with source rows by UniqueId.
        filter.CommandText = $@"DROP TABLE IF EXISTS {building};

{FilterTableSql(building, key, kept)}

INSERT INTO {building} ({key}, {list})
SELECT {key}, {list} FROM {source};

DROP TABLE IF EXISTS {name};
ALTER TABLE {building} RENAME TO {name};";
        filter.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates each composite index from FilterIndexes whose columns all made it into
    /// player_filter, named ix_filter_ plus the entry's name.
    /// </summary>
    private static void CreateFilterIndexes(SqliteConnection connection, Action<string>? progress)
    {
        var types = ReadColumnTypes(connection, FilterTable);
        foreach (var (name, columns) in FilterIndexes)
        {
            // The column list is split on commas and trimmed before the check. Example: with
            // IsInLoadedLeague absent, loaded_ca and loaded_pa are skipped and only ca and pa are
            // built.
            if (!columns.Split(',').Select(column => column.Trim()).All(types.ContainsKey))
            {
                continue;
            }

            progress?.Invoke("player_filter." + name);
            using var index = connection.CreateCommand();
            index.CommandText = $"CREATE INDEX IF NOT EXISTS ix_filter_{name} ON {FilterTable}({columns});";
            index.ExecuteNonQuery();
        }
    }

    private static Dictionary<string, string> ReadColumnTypes(SqliteConnection connection, string table)
    {
        var types = new Dictionary<string, string>(StringComparer.Ordinal);
        using var select = connection.CreateCommand();
        select.CommandText = "SELECT name, type FROM pragma_table_info($table);";
        select.Parameters.AddWithValue("$table", table);
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            types[reader.GetString(0)] = reader.GetString(1).ToUpperInvariant();
        }

        return types;
    }

    /// <summary>
    /// Looks in sqlite_master for a table of exactly that name. EXISTS yields 0 or 1, which
    /// Convert.ToInt64 turns into the boolean test.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var select = connection.CreateCommand();
        select.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name);";
        select.Parameters.AddWithValue("$name", table);
        return Convert.ToInt64(select.ExecuteScalar()) != 0;
    }

    /// <summary>Brings a copied file to the current schema and drops its indexes.</summary>
    public static void PrepareCopiedFile(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Schema steps run before the drop, because they can create indexes of their own: the
        // stats, snapshot and permit indexes, and the clubs indexes that EnsureClubState replays.
        // Dropping afterwards removes those too, leaving the file with no indexes until
        // CreateIndexes.
        EnsureCurrentSchema(connection);
        DropIndexes(connection);
    }

    /// <summary>
    /// Upgrades a file in place through every ensure step. Each step checks the live schema and
    /// does nothing when its part is already current, so a second call changes nothing.
    /// </summary>
    public static void EnsureCurrentSchema(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Club state moves first, before any later step reads or writes clubs or club_state.
        EnsureClubState(connection);
        EnsureDetailedStatsTable(connection);
        EnsurePlayerAttributeSnapshotTable(connection);
        EnsurePermitTables(connection);
        EnsureEligibilityColumns(connection);
        // Appearance columns come before EnsureNewgenColumn, so PersonFlags exists when that step
        // picks its rule. On a file that only now gains PersonFlags the column is all NULL, and
        // the rule falls back to the uid test for every row.
        EnsureAppearanceBlockColumns(connection);
        EnsureLoanAndSaveValueColumns(connection);
        EnsureNewgenColumn(connection);
        EnsureImportLogTable(connection);
    }

    /// <summary>Adds <c>IsNewgen</c> where it is missing and fills it by <see cref="LegacyNewgenRule"/>.</summary>
    public static bool EnsureNewgenColumn(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The live column set is read once, before the ALTER, and also tells LegacyNewgenRule
        // whether PersonFlags is available.
        var present = ReadPlayerColumns(connection);
        // Returns false without touching data when IsNewgen already exists, so this step never
        // recomputes a file's stored newgen flags.
        if (present.Contains("IsNewgen"))
        {
            return false;
        }

        using var alter = connection.CreateCommand();
        // The ALTER and the fill run as one command. Every row starts at 0 from the default, and
        // only rows matching the legacy rule are set to 1. The rule has no alias because the
        // UPDATE reads players directly.
        alter.CommandText = "ALTER TABLE players ADD COLUMN IsNewgen INTEGER NOT NULL DEFAULT 0; UPDATE players SET IsNewgen = 1 WHERE "
            + LegacyNewgenRule(present.Contains("PersonFlags"), null) + ";";
        alter.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// The SQL predicate for a newgen in a file without <c>IsNewgen</c>: the person flag's creator bit
    /// where a flag word is present, else a uid in the created band.
    /// </summary>
    public static string LegacyNewgenRule(bool hasPersonFlags, string? alias)
    {
        // An alias turns every column reference into alias.column, so the same predicate works
        // inside a join; a null alias uses bare names.
        var prefix = alias == null ? "" : alias + ".";
        var byUid = $"{prefix}UniqueId >= 2002000000";
        // Without a PersonFlags column, only the uid test applies.
        if (!hasPersonFlags)
        {
            return "(" + byUid + ")";
        }

        // With flags, a flag word of at least 1048576 decides by bit 8. Anything smaller, or NULL
        // through COALESCE, falls back to the uid test. Example: PersonFlags 1048584 has bit 8 set
        // and is a newgen whatever its uid. PersonFlags 8 is below the threshold, so uid
        // 2002000001 makes the row a newgen and uid 2001999999 does not.
        return $"(CASE WHEN COALESCE({prefix}PersonFlags, 0) >= 1048576 "
            + $"THEN ({prefix}PersonFlags & 8) <> 0 ELSE {byUid} END)";
    }

    /// <summary>
    /// Moves the save-varying columns off an older <c>clubs</c> table into <c>club_state</c> and rebuilds
    /// <c>clubs</c> without them. Returns false when there was nothing to move.
    /// </summary>
    public static bool EnsureClubState(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Reads the old clubs columns. Moved returns a column name when the old table has it and
        // the literal NULL otherwise, so the copy SQL below works on files carrying any subset of
        // the moved columns.
        var clubColumns = ReadColumns(connection, "clubs");
        string Moved(string column) => clubColumns.Contains(column) ? column : "NULL";

        // Nothing to do when none of the moved columns is present: either the file is already
        // split, or it has no clubs table, which reads as an empty column set.
        if (!ClubStateMovedColumns.Any(clubColumns.Contains))
        {
            return false;
        }

        var indexes = new List<string>();
        // Collects the CREATE INDEX text of the clubs indexes before the table is dropped, because
        // dropping clubs also drops its indexes. Automatic indexes have NULL sql and are excluded,
        // and ix_clubs_nation_reputation is not carried over.
        using (var select = connection.CreateCommand())
        {
            select.CommandText =
                "SELECT name, sql FROM main.sqlite_master WHERE type = 'index' AND tbl_name = 'clubs' AND sql IS NOT NULL;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                if (!string.Equals(reader.GetString(0), "ix_clubs_nation_reputation", StringComparison.OrdinalIgnoreCase))
                {
                    indexes.Add(reader.GetString(1));
                }
            }
        }

        bool foreignKeys;
        // Records whether foreign-key enforcement is on, so the finally block restores exactly
        // that state.
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA foreign_keys;";
            foreignKeys = Convert.ToInt64(pragma.ExecuteScalar()) != 0;
        }

        // Switched off before the transaction begins, because SQLite ignores a foreign_keys change
        // made inside an open transaction.
        if (foreignKeys)
        {
            ExecutePragma(connection, "PRAGMA foreign_keys = OFF;");
        }

        try
        {
            // Every step below runs in this transaction. If one throws, disposing the uncommitted
            // transaction rolls all of them back, and the finally block still restores foreign
            // keys.
            using var transaction = connection.BeginTransaction();

            // Local helper that enlists each statement in the transaction, which
            // Microsoft.Data.Sqlite requires while one is open.
            void Run(string sql)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            // club_state is created from the career schema's DDL first, so the copy has a target.
            Run(FMPlayerDb.Decode.CareerSchema.TableSql("club_state") + ";");
            // INSERT OR IGNORE keeps any club_state row already present for a club, so existing
            // values win over the old clubs columns. Copied rows are stamped 'shipped', the
            // StateSource value for the shipped database's figures.
            Run($@"INSERT OR IGNORE INTO club_state
    (ClubId, DivisionId, DivisionSeason, DivisionSource, Reputation, BalanceGbp, StateSource)
SELECT Id, {Moved("DivisionId")}, {Moved("DivisionSeason")}, {Moved("DivisionSource")},
       {Moved("Reputation")}, {Moved("BalanceGbp")}, 'shipped'
FROM clubs;");

            // The new clubs table is created under a temporary name by replacing the first
            // occurrence of clubs in the career schema's DDL; for example, CREATE TABLE IF NOT
            // EXISTS clubs ( becomes CREATE TABLE IF NOT EXISTS clubs_rebuilt (. That DDL must
            // contain the word, and its first occurrence must be the table name.
            var clubsSql = FMPlayerDb.Decode.CareerSchema.TableSql("clubs");
            var at = clubsSql.IndexOf("clubs", StringComparison.Ordinal);
            // A clubs_rebuilt left over from an earlier attempt is dropped before the create.
            Run("DROP TABLE IF EXISTS clubs_rebuilt;");
            Run(clubsSql.Substring(0, at) + "clubs_rebuilt" + clubsSql.Substring(at + "clubs".Length) + ";");

            // Old files without ShortName use Name as the short name, so the new table's NOT NULL
            // short name is filled.
            var shortName = clubColumns.Contains("ShortName") ? "ShortName" : "Name";
            // NationId goes through Moved, so a file without that column gets NULL for every club.
            Run($@"INSERT INTO clubs_rebuilt (Id, Name, ShortName, NationId)
SELECT Id, Name, {shortName}, {Moved("NationId")}
FROM clubs;");
            // Drop and rename swap the rebuilt table into the clubs name. The saved index
            // statements are then replayed against it.
            Run("DROP TABLE clubs;");
            Run("ALTER TABLE clubs_rebuilt RENAME TO clubs;");
            foreach (var index in indexes)
            {
                Run(index + ";");
            }

            // Commit makes the move permanent, and the method then reports true.
            transaction.Commit();
        }
        finally
        {
            if (foreignKeys)
            {
                ExecutePragma(connection, "PRAGMA foreign_keys = ON;");
            }
        }

        return true;
    }

    private static void ExecutePragma(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the loan-club and save transfer-value columns to an older players table and returns how
    /// many were added. On a current file it adds none.
    /// </summary>
    public static int EnsureLoanAndSaveValueColumns(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var present = ReadPlayerColumns(connection);
        var added = 0;
        foreach (var (name, type) in LoanAndSaveValueColumns)
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        return added;
    }

    /// <summary>
    /// Same pattern for the appearance-block columns. EnsureCurrentSchema runs it before
    /// EnsureNewgenColumn.
    /// </summary>
    public static int EnsureAppearanceBlockColumns(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var present = ReadPlayerColumns(connection);
        var added = 0;
        foreach (var (name, type) in AppearanceBlockColumns)
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        return added;
    }

    /// <summary>
    /// Adds the squad-fit columns an older players table lacks. It is one of the four adders behind
    /// EnsureComputedColumns.
    /// </summary>
    public static int EnsureSquadFitColumns(SqliteConnection connection)
    {
        var present = ReadPlayerColumns(connection);
        var added = 0;
        foreach (var (name, type) in IxreVia.Contracts.SquadFitColumns.All)
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        return added;
    }

    /// <summary>
    /// Adds the join-likelihood columns an older players table lacks, returning the count. It is
    /// another of the adders behind EnsureComputedColumns.
    /// </summary>
    public static int EnsureJoinLikelihoodColumns(SqliteConnection connection)
    {
        var present = ReadPlayerColumns(connection);
        var added = 0;
        foreach (var (name, type) in IxreVia.Contracts.JoinLikelihoodColumns.All)
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        return added;
    }

    /// <summary>
    /// Adds the likely-price columns an older players table lacks, returning the count. It is the
    /// third adder in EnsureComputedColumns' sum.
    /// </summary>
    public static int EnsureLikelyPriceColumns(SqliteConnection connection)
    {
        var present = ReadPlayerColumns(connection);
        var added = 0;
        foreach (var (name, type) in IxreVia.Contracts.LikelyPriceColumns.All)
        {
            if (!present.Add(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE players ADD COLUMN {name} {type};";
            alter.ExecuteNonQuery();
            added++;
        }

        return added;
    }

    /// <summary>Creates every index, rebuilds the filter tables and analyzes the whole file.</summary>
    public static void CreateIndexes(SqliteConnection connection, Action<string>? progress = null)
    {
        // Each seekable text column of players gets its own single-column index, named ix_players_
        // plus the column name.
        foreach (var column in SeekableTextColumns)
        {
            // Progress receives a different label in each phase: the column name here, the full
            // SQL text for the listed definitions below, and the index name for the named indexes.
            progress?.Invoke(column);
            using var index = connection.CreateCommand();
            index.CommandText =
                $"CREATE INDEX IF NOT EXISTS ix_players_{column} ON players({column});";
            index.ExecuteNonQuery();
        }

        // The snapshot, stats and permit index lists are the same statements their ensure methods
        // run, so after DropIndexes they come back unchanged.
        foreach (var definition in PlayerAttributeSnapshotIndexes
            .Concat(DetailedStatsIndexes)
            .Concat(PermitIndexes))
        {
            progress?.Invoke(definition);
            using var index = connection.CreateCommand();
            index.CommandText = definition;
            index.ExecuteNonQuery();
        }

        (string Name, string On)[] tableIndexes =
        {
            ("ix_save_squads_club_order", "save_squads(ManagedClubId, TeamOrder)"),
            ("ix_save_squad_players_uid", "save_squad_players(UniqueId)"),
            ("ix_save_squad_players_team", "save_squad_players(TeamCode)"),
            ("ix_clubs_name", "clubs(Name)"),
            ("ix_clubs_short_name", "clubs(ShortName)"),
            ("ix_club_state_reputation", "club_state(Reputation)"),
            ("ix_competitions_name", "competitions(Name)"),
            ("ix_competitions_short_name", "competitions(ShortName)"),
            ("ix_competitions_code", "competitions(Code)"),
            ("ix_competitions_reputation", "competitions(Reputation)"),
            ("ix_competitions_nation_tier", "competitions(NationId, Tier)"),
            ("ix_manager_trophies_manager", "manager_trophies(ManagerName, WonDate)"),
            ("ix_manager_trophies_competition", "manager_trophies(CompetitionId)"),
            ("ix_manager_trophies_club", "manager_trophies(ClubId)"),
            ("ix_manager_trophies_season", "manager_trophies(SeasonStartYear)"),
            ("ix_player_season_stats_player", "player_season_stats(PlayerUniqueId, HolderId, ScopeKey)"),
            ("ix_player_season_stats_season", "player_season_stats(Season, ScopeKey)"),
            ("ix_player_season_stats_team", "player_season_stats(TeamCode)"),
        };

        // Each pair becomes CREATE INDEX IF NOT EXISTS name ON table(columns), so an index that
        // already exists is left alone.
        foreach (var (name, on) in tableIndexes)
        {
            progress?.Invoke(name);
            using var index = connection.CreateCommand();
            index.CommandText = $"CREATE INDEX IF NOT EXISTS {name} ON {on};";
            index.ExecuteNonQuery();
        }

        // Only where the file carries player_holders at all.
        using (var holders = connection.CreateCommand())
        {
            // SELECT 1 returns no row, and so a null scalar, when the table is missing. The same
            // command object is then reused for the CREATE INDEX.
            holders.CommandText =
                "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'player_holders';";
            if (holders.ExecuteScalar() != null)
            {
                progress?.Invoke("ix_player_holders_uid");
                holders.CommandText =
                    "CREATE INDEX IF NOT EXISTS ix_player_holders_uid ON player_holders(UniqueId, FirstSeenGameDate);";
                holders.ExecuteNonQuery();
            }
        }

        // The filter tables are rebuilt after every other index; they build and analyze their own
        // indexes.
        RebuildFilterTables(connection, progress);

        // A whole-file ANALYZE runs last, so the statistics cover every index built above,
        // including the filter tables analyzed a moment earlier.
        progress?.Invoke("ANALYZE");
        using var analyze = connection.CreateCommand();
        analyze.CommandText = "ANALYZE;";
        analyze.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops the derived filter tables, then every index with stored SQL. Indexes SQLite makes for
    /// PRIMARY KEY and UNIQUE constraints have NULL sql and cannot be dropped, so the query leaves
    /// them out.
    /// </summary>
    public static void DropIndexes(SqliteConnection connection)
    {
        DropFilterTables(connection);

        // Names are collected first and dropped afterwards, so no drop runs while the reader over
        // sqlite_master is still open.
        var indexes = new List<string>();
        using (var select = connection.CreateCommand())
        {
            select.CommandText =
                "SELECT name FROM sqlite_master WHERE type = 'index' AND sql IS NOT NULL;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                indexes.Add(reader.GetString(0));
            }
        }

        foreach (var name in indexes)
        {
            using var drop = connection.CreateCommand();
            // Each name is double-quoted, so any index name read back from sqlite_master is used
            // as a quoted identifier.
            drop.CommandText = $"DROP INDEX IF EXISTS \"{name}\";";
            drop.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Creates import_log if absent. Both Create and EnsureCurrentSchema call it, and an existing
    /// log keeps its rows.
    /// </summary>
    public static void EnsureImportLogTable(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = ImportLogTableSql;
        command.ExecuteNonQuery();
    }
}
