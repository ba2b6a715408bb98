using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Auth;
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;
using static FMPlayerDb.TacticalFitSql;

namespace FMPlayerDb;

/// <summary>Queries a player database with server-side SQL rather than loading every player.</summary>
public sealed partial class PlayerQuery : IDisposable
{
	private readonly DuckDBConnection _connection;
	private readonly HashSet<string> _projectedColumns;
	private readonly HashSet<string> _filterColumns;
	/// <summary>The projection filter view's columns; empty against a database without it.</summary>
	private readonly HashSet<string> _projectedFilterColumns;
	private readonly bool _hasNamesTable;
	private readonly HashSet<string> _playerColumns;

	/// <summary>Serialised select lists, built lazily and dropped when the entitlements change.</summary>
	private string? _selectCurrent, _selectProjected, _selectCurrentPeakJoined, _selectProjectedPeakJoined;

	/// <summary>
	/// Null until SquadIds first reads it.
	/// </summary>
	private HashSet<long>? _squadIds;

	private readonly bool _writable;
	private readonly IReadOnlyList<string>? _seasonPaths;
	private readonly bool _hasTactics;
	private readonly bool _hasSquadAvailability;
	private readonly bool _hasRoleRatings;
	private readonly bool _hasMatchExposure;
	private readonly bool _hasTrainingRecords;

	/// <summary>The database's physical layout, keyed by the stable names of the database and save files.
	/// A file opened by stable name is immutable, so its layout is read once per process.</summary>
	private static readonly ConcurrentDictionary<SchemaKey, Schema> SchemaCache = new();
	/// <summary>
	/// Null until ScoutedIdsSql first builds it.
	/// </summary>
	private string? _scoutedIdsSql;
	private const string PlayerAlias = "p";
	private const string TacticalFitAlias = "tf";
	private const string ProjectionAlias = "j";
	private const string PeakJoinAlias = "pkj";
	private const string FilterAlias = "f";
	private const string ProjectionFilterAlias = "fj";
	private const string KeyAlias = "k";
	private static readonly string[] IncomingColumns = { ColumnNames.UniqueId, ColumnNames.FullName };
	private static readonly PropertyInfo[] Properties;
	public static readonly HashSet<string> KnownColumns;

	private static readonly string[] AlwaysRead = { ColumnNames.UniqueId, ColumnNames.ClubId };

	/// <summary>Squad columns beyond identity: availability, where held, and injury state. Injury rows
	/// are readable only where both tables are — a database predating either has neither, so the
	/// projection must omit what it cannot supply.</summary>
	private static readonly string[] SquadColumns = { ColumnNames.FirstTeamCode, ColumnNames.ReservesTeamCode, ColumnNames.YouthTeamCode,
													  ColumnNames.IsInjured, ColumnNames.AvailableForTeamCode,
													  ColumnNames.InjuryDaysRemaining, ColumnNames.InjuryEndStatus, ColumnNames.InjuryInjuryType,
													  ColumnNames.InjuryInjuryBodyPart };

	/// <summary>Loan columns exposed to callers as a block, so <see cref="PlayerDto.Loan"/> is null when
	/// the player is not one. <c>OutIsMuted</c> rides along because it is part of the same loan row and
	/// costs the scan nothing, reader or forked alike.</summary>
	private static readonly string[] LoanColumns = { ColumnNames.LoanOriginalClubId, ColumnNames.LoanEndDate, ColumnNames.LoanLoanFee,
													 ColumnNames.LoanWageContribution, ColumnNames.LoanIsWageSplit,
													 ColumnNames.LoanIsAutoRecall, ColumnNames.OutIsMuted };

	private static readonly int NewgenProperty = (int)InternalPlayerProperty.IsGeneratedWonderkid;

	/// <summary>
	/// Four digits, a slash, then two digits, with nothing before or after.
	/// </summary>
	private static readonly Regex SeasonLabel = new(@"^\d{4}/\d{2}$", RegexOptions.Compiled);

	/// <summary>The stat columns unpacked from each season row, in read order.</summary>
	private static readonly Action<SeasonStatRow, DbDataReader, int>[] SeasonStatReaders = SeasonStatRowReaders.Readers;

	/// <summary>Per-player scope so a single lookup reads its own subtree rather than filtering the
	/// whole table. <see langword="null"/> until first read. Save databases built before the index was
	/// added lack it, leaving the unindexed per-page <c>PlayerId</c> probe.</summary>
	private bool? _hasPlayerScopeIndex;

	private const string PlayerScopeIndex = "ix_player_season_stats_player";

	/// <summary>Whether the rebuild pre-computed the percentile lookup. Cached: a host serves many
	/// requests over one query object and the manifest read must not repeat per request.</summary>
	private bool? _hasSeasonPercentileTable;

	/// <summary>The metrics the percentile lookup carries columns for. Empty in an older database.</summary>
	private IReadOnlySet<string>? _seasonPercentileColumns;

	/// <summary>Whether the competition registry is present. Cached: resolving bare league names reads it
	/// and a host serves many queries through one query object.</summary>
	private bool? _hasCompetitions;

	private bool? _hasHolderTable;

	private bool? _hasHolderKeys;

	/// <summary>Same gate for the competitions' tier column.</summary>
	private bool? _hasCompetitionTierColumn;

	/// <summary>Same gate for the competitions' intra-tier division column.</summary>
	private bool? _hasDivisionColumn;

	/// <summary>Same gate for the competitions' support-bench side lists.</summary>
	private bool? _hasPositionListColumns;

	/// <summary>The column windowed list queries read their total from. The suffix keeps it away from
	/// real column names.</summary>
	private const string TotalCountColumn = "TotalCount__";

	private const int ListedFamiliarity = 15;

	private const int MaxClubStaff = 1000;

	/// <summary>The staff-export columns read from the database, in read order, beyond identity.</summary>
	private static readonly PropertyInfo[] StaffProperties = CareerReadSchema.StaffColumns.Select(c => typeof(StaffRow).GetProperty(c.Property)!).ToArray();

	/// <summary>
	/// The staff columns the staff source computes rather than stores, compared without regard to
	/// case.
	/// </summary>
	private static readonly HashSet<string> StaffDerived =
		StaffRow.DerivedColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Each staff column's SQL, built once, keyed by the column.
	/// </summary>
	private static readonly Dictionary<string, string> StaffSql = BuildStaffSql();

	private string? _derivedStaff;
	/// <summary>
	/// The flag is kept separately from the string so that a null result still counts as read.
	/// </summary>
	private bool _derivedStaffTried;

	/// <summary>What the caller may read. The select lists depend on it, so a change drops them.</summary>
	public Entitlements Entitlements
	{
		get => _entitlements;
		set
		{
			_entitlements = value;
			// All four cached lists must be cleared together. Any new select list cached on this
			// object has to be added here, or it would outlive an entitlement change.
			_selectCurrent = _selectProjected = _selectCurrentPeakJoined = _selectProjectedPeakJoined = null;
		}
	}

	private Entitlements _entitlements = Entitlements.Unrestricted;

	public string DatabasePath { get; }
	public string? SavePath { get; }

	/// <summary>Which population feeds the player pages — the loaded set, not the full export, since
	/// a save's managed club may sit outside the loaded leagues. Absent outside a career: every player
	/// in the database is in the export there.</summary>
	public string? PopulationPath => SavePath ?? DatabasePath;

	public SaveIdentity? Save { get; }

	/// <summary>Opens the databases. A writable connection opens the one file read-write, giving write
	/// access to its squad and tactics tables; a save to attach is then rejected.</summary>
	public PlayerQuery(string databasePath, string? savePath = null, SaveIdentity? save = null, bool writable = false,
		IReadOnlyList<string>? seasonPaths = null)
	{
		// Both files are checked before opening. A missing file then fails with a message naming
		// the step that produces it.
		if (!File.Exists(databasePath))
		{
			throw new FileNotFoundException("No imported player database at " + databasePath + ". Run FMImport first.", databasePath);
		}

		if (savePath != null && !File.Exists(savePath))
		{
			throw new FileNotFoundException("No save database at " + savePath + ". The career's selected save has not been materialised.", savePath);
		}

		// A writable career is opened through a single read-write file, which has nowhere to
		// attach a second database.
		if (writable && savePath != null)
		{
			throw new ArgumentException("A writable career is one file; it has no save to attach.", nameof(savePath));
		}

		DatabasePath = databasePath;
		SavePath = savePath;
		Save = save;
		_writable = writable;
		_seasonPaths = seasonPaths;
		_connection = writable ? DuckCareer.OpenWritable(databasePath) : DuckCareer.Open(databasePath, savePath, seasonPaths);

		// A file opened by stable name is immutable (a rebuild emits a new one), so its schema is a pure
		// function of the file pair and the per-request table reads go. A writable career changes
		// underneath itself and one opened as a raw path has no stable name: both read fresh.
		var schema = !writable && DuckCareer.AliasOf(databasePath) is { } alias
			? SchemaCache.GetOrAdd(new SchemaKey(alias, savePath == null ? null : DuckCareer.AliasOf(savePath)), _ => ReadSchema(_connection))
			: ReadSchema(_connection);

		// These sets may come from the process-wide cache and are also handed to forks by
		// reference. They are shared, so nothing may add to or remove from them.
		_projectedColumns = schema.Projected;
		_filterColumns = schema.Filter;
		_projectedFilterColumns = schema.ProjectedFilter;
		_hasNamesTable = schema.HasNames;
		_playerColumns = schema.Player;
		_hasRoleRatings = schema.HasRoleRatings;
		_hasMatchExposure = schema.HasMatchExposure;
		_hasTrainingRecords = schema.HasTrainingRecords;
		_hasTactics = schema.HasTactics;
		_hasSquadAvailability = schema.HasSquadAvailability;
	}

	/// <summary>A query equivalent to one constructed over the same databases, for running concurrently
	/// with its source: the column introspection carries over rather than being re-read.</summary>
	public PlayerQuery Fork() => new(this);

	private PlayerQuery(PlayerQuery source)
	{
		DatabasePath = source.DatabasePath;
		SavePath = source.SavePath;
		Save = source.Save;
		// Goes through the property rather than the field. The fork's select lists start empty and
		// are rebuilt under the copied entitlements.
		Entitlements = source.Entitlements;
		_writable = source._writable;
		_seasonPaths = source._seasonPaths;
		// Each fork owns its own connection, so it can query alongside its source without sharing
		// one. Per-instance caches such as the squad ids and the scouted-set SQL are read again by
		// the fork.
		_connection = _writable ? DuckCareer.OpenWritable(DatabasePath) : DuckCareer.Open(DatabasePath, SavePath, _seasonPaths);

		// Only the schema carries over. It describes the same files, so re-reading it would give
		// the same answer.
		_projectedColumns = source._projectedColumns;
		_filterColumns = source._filterColumns;
		_projectedFilterColumns = source._projectedFilterColumns;
		_hasNamesTable = source._hasNamesTable;
		_playerColumns = source._playerColumns;
		_hasRoleRatings = source._hasRoleRatings;
		_hasMatchExposure = source._hasMatchExposure;
		_hasTrainingRecords = source._hasTrainingRecords;
		_hasTactics = source._hasTactics;
		_hasSquadAvailability = source._hasSquadAvailability;
	}

	/// <summary>The saved-tactics list as the Game's picker shows it, read from the open connection.
	/// Empty without the tactics tables (a player database with no save attached).</summary>
	public IReadOnlyList<SavedTacticChoice> SavedTactics()
	{
		// Without the tactics tables there is nothing to read, so the picker gets an empty list
		// rather than a query error.
		if (!_hasTactics) return Array.Empty<SavedTacticChoice>();
		using var command = _connection.CreateCommand();
		command.CommandText = "SELECT TacticIndex, Name FROM save_tactics ORDER BY TacticIndex;";
		using var reader = command.ExecuteReader();
		var choices = new List<SavedTacticChoice>();
		while (reader.Read())
		{
			choices.Add(new SavedTacticChoice(DuckValues.Int32(reader.GetValue(0)), DuckValues.String(reader.GetValue(1)) ?? string.Empty));
		}

		return choices;
	}

	/// <summary>The eleven role assignments of the saved tactic at <paramref name="index"/>, in slot
	/// order, or empty when the choice was never saved.</summary>
	public IReadOnlyList<SavedTacticSlotDto> SavedTacticSlots(int index)
	{
		if (!_hasTactics) return Array.Empty<SavedTacticSlotDto>();
		using var command = _connection.CreateCommand();
		command.CommandText = """
			SELECT Slot, InPossessionPosition, InPossessionRole, OutOfPossessionPosition, OutOfPossessionRole,
			       OutOfPossessionSlot
			FROM save_tactic_slots WHERE TacticIndex = $index ORDER BY Slot;
			""";
		command.Parameters.AddNamed("$index", index);
		using var reader = command.ExecuteReader();
		// Sized for a full eleven. Fewer rows simply return a shorter list.
		var slots = new List<SavedTacticSlotDto>(11);
		while (reader.Read())
		{
			slots.Add(new SavedTacticSlotDto(
				DuckValues.Int32(reader.GetValue(0)), DuckValues.Int64(reader.GetValue(1)), DuckValues.Int64(reader.GetValue(2)),
				DuckValues.Int64(reader.GetValue(3)), DuckValues.Int64(reader.GetValue(4)), DuckValues.Int32(reader.GetValue(5))));
		}

		return slots;
	}

	/// <summary>A tactic's team instructions, or <see langword="null"/> when the choice was never saved or
	/// no tactics tables are attached.</summary>
	private Tactic? ReadTactic(int index)
	{
		if (!_hasTactics) return null;
		using var command = _connection.CreateCommand();
		command.CommandText = "SELECT TeamInstructionsLow, TeamInstructionsHigh FROM save_tactics WHERE TacticIndex = $index;";
		command.Parameters.AddNamed("$index", index);
		using var reader = command.ExecuteReader();
		if (!reader.Read()) return null;
		// Both halves are stored as signed 64-bit values. The unchecked cast keeps the bit
		// pattern, so -1 becomes a ulong with every bit set.
		return new Tactic((ulong)DuckValues.Int64(reader.GetValue(0)), (ulong)DuckValues.Int64(reader.GetValue(1)));
	}

	/// <summary>Reads a database file's physical layout — the projected view's columns, the filter
	/// views', the names table's, the player table's, and whether the remaining optional tables are
	/// present.</summary>
	private static Schema ReadSchema(DuckDBConnection connection) => new(
		ReadProjectedColumns(connection), ReadFilterColumns(connection, "player_filter", false), ReadFilterColumns(connection, "player_projection_filter", true),
		ReadFilterColumns(connection, "player_names", false).IsSupersetOf(CareerReadSchema.NameColumns),
		ReadPlayerColumns(connection),
		DuckCareer.Columns(connection, "save_role_ratings").Any(),
		DuckCareer.Columns(connection, "save_match_exposure").Any(),
		DuckCareer.Columns(connection, "save_training_records").Any(),
		DuckCareer.Columns(connection, "save_tactics").Any(),
		DuckCareer.Columns(connection, "save_squad_players").Contains("AvailableForTeamCode"));

	/// <summary>Whether learned-ability projection is available (a save and the game's ability tables are loaded).</summary>
	public bool SupportsProjectedAttributes => _projectedColumns.Count > 0;

	/// <summary>Whether a projected score of this player may be revealed: any player with the
	/// entitlement, otherwise only the save's squad players.</summary>
	public bool MayProject(long uniqueId) => Entitlements.ProjectAnyPlayer || SquadIds().Contains(uniqueId);

	/// <summary>Projected current abilities (the forecast value) for the named players, keyed by
	/// <c>UniqueId</c>. Players with no projection entry are omitted, matching the in-game behaviour of
	/// falling back to current ability.</summary>
	public IReadOnlyDictionary<long, int> ProjectedAbilities(IReadOnlyCollection<long> uniqueIds)
	{
		ArgumentNullException.ThrowIfNull(uniqueIds);

		var result = new Dictionary<long, int>();
		// Returning before building the query matters: an empty set would produce "IN ()", which
		// is not valid SQL.
		if (uniqueIds.Count == 0) return result;

		if (!SupportsProjectedAttributes) return result;

		using var command = _connection.CreateCommand();
		command.CommandText = "SELECT UniqueId, ToAbility FROM player_projection " +
							  $"WHERE UniqueId IN ({string.Join(", ", uniqueIds)});";
		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			// ToAbility is read as a 64-bit value and narrowed to int. A later duplicate UniqueId
			// row overwrites an earlier one instead of throwing.
			result[DuckValues.Int64(reader.GetValue(0))] = (int)DuckValues.Int64(reader.GetValue(1));
		}

		return result;
	}

	/// <summary>The save's squad players, read once; empty when the save carries no squad table.</summary>
	private HashSet<long> SquadIds()
	{
		// The squad set is read once per query object and never refreshed after that.
		if (_squadIds != null) return _squadIds;

		var ids = new HashSet<long>();
		try
		{
			using var command = _connection.CreateCommand();
			command.CommandText = "SELECT DISTINCT UniqueId FROM save_squad_players;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				ids.Add(DuckValues.Int64(reader.GetValue(0)));
			}
		}
		catch (DuckDBException)
		{
		}

		return _squadIds = ids;
	}

	/// <summary>The squad players' ids as an SQL list, or <c>NULL</c> when there are none.</summary>
	private string SquadIdList()
	{
		var ids = SquadIds();
		// "NULL" keeps an IN list valid when there are no ids, and "IN (NULL)" matches no row. The
		// invariant culture keeps every id as plain digits.
		return ids.Count != 0 ? string.Join(", ", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) : "NULL";
	}

	/// <summary>The scouted player set as SQL: the managed clubs' players, the save's squad players and
	/// the players those clubs are interested in.</summary>
	private string ScoutedIdsSql()
	{
		if (_scoutedIdsSql != null) return _scoutedIdsSql;

		var parts = new List<string>();
		// Every part is gated on save_squads existing. Without that table the set is "NULL" even
		// if the squad or interest tables exist.
		if (DuckCareer.TableExists(_connection, "save_squads"))
		{
			parts.Add("SELECT UniqueId FROM players WHERE ClubId IN (SELECT ManagedClubId FROM save_squads)");
			if (DuckCareer.TableExists(_connection, "save_squad_players"))
			{
				parts.Add("SELECT UniqueId FROM save_squad_players");
			}

			if (DuckCareer.TableExists(_connection, "save_interest") && DuckCareer.TableExists(_connection, "save_team_codes"))
			{
				parts.Add("SELECT i.UniqueId FROM save_interest i JOIN save_team_codes t ON t.TeamCode = i.TeamCode WHERE t.ClubId IN (SELECT ManagedClubId FROM save_squads)");
			}
		}

		// UNION removes duplicates, so a managed-club player who is also on the squad list appears
		// once. The result is cached for the life of this object.
		return _scoutedIdsSql = parts.Count == 0 ? "NULL" : string.Join(" UNION ", parts);
	}

	/// <summary>Throws <see cref="BackroomRequiredException"/> when <paramref name="column"/> is a
	/// value-rank column the caller may not read.</summary>
	private void RequireReadable(string column, bool projected = false)
	{
		if (WithholdsValueRank(projected) && MatchEngineScoreColumns.ValueRankColumns.Contains(column))
		{
			throw new BackroomRequiredException("Value rank");
		}
	}

	/// <summary>
	/// &amp;&amp; binds tighter than ||. Value rank is withheld from everyone lacking ValueRank.
	/// Projected value rank is also withheld from callers who have ValueRank but not
	/// ProjectAnyPlayer.
	/// </summary>
	private bool WithholdsValueRank(bool projected) => !Entitlements.ValueRank || projected && !Entitlements.ProjectAnyPlayer;

	/// <summary>Whether the database marks any player as in a loaded league; false where it cannot
	/// tell.</summary>
	public bool KnowsLoadedLeagues()
	{
		try
		{
			using var command = _connection.CreateCommand();
			command.CommandText = "SELECT EXISTS(SELECT 1 FROM " + LoadedLeagueSource + " WHERE IsInLoadedLeague = 1)";
			// EXISTS yields a boolean, and Convert.ToInt64 maps true to 1. Any query failure, such
			// as a missing source or column, reads as false.
			return Convert.ToInt64(command.ExecuteScalar()) > 0;
		}
		catch (DuckDBException)
		{
			return false;
		}
	}

	public long? ReadClubBalance(long clubId)
	{
		// Non-positive ids never reach the database and read as "no balance".
		if (clubId <= 0)
		{
			return null;
		}

		try
		{
			using var command = _connection.CreateCommand();
			// The materialised import stamps the player's own league's figure on every row, so
			// one club had several; the save's row is the one the display should read.
			command.CommandText = DuckCareer.TableExists(_connection, "club_state")
				? "SELECT BalanceGbp FROM club_state WHERE ClubId = $id LIMIT 1;"
				: "SELECT BalanceGbp FROM clubs WHERE Id = $id LIMIT 1;";
			command.Parameters.AddNamed("$id", clubId);
			var value = command.ExecuteScalar();
			// This covers both cases: no matching row and a NULL balance. Each yields null rather
			// than zero.
			return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
		}
		catch (DuckDBException)
		{
			// A save written before the balance existed has no such column.
			return null;
		}
	}

	/// <summary>The save's transfers, oldest first, or <see langword="null"/> where the save carries
	/// none.</summary>
	public IReadOnlyList<ClubMoveDto>? ReadClubMoves()
	{
		// Returning null rather than an empty list lets callers tell a save without transfers from
		// one with none recorded.
		if (!DuckCareer.TableExists(_connection, "save_transfers")) return null;
		try
		{
			using var command = _connection.CreateCommand();
			command.CommandText = "SELECT MoveDate, Direction, Fee, IsPermanent FROM save_transfers ORDER BY MoveDate;";
			var moves = new List<ClubMoveDto>();
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				// A row whose date does not parse is skipped, so one bad row does not fail the
				// whole list.
				if (DateOnly.TryParse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
				{
					// Only "in", in any case, counts as incoming; every other direction is
					// outgoing. IsPermanent is true only for exactly 1.
					moves.Add(new ClubMoveDto(date, string.Equals(reader.GetString(1), "in", StringComparison.OrdinalIgnoreCase),
						Convert.ToInt64(reader.GetValue(2), CultureInfo.InvariantCulture), Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture) == 1));
				}
			}

			return moves;
		}
		catch (DuckDBException)
		{
			return null;
		}
	}

	/// <summary>Full player rows for the club's scheduled incomings, with their joining dates.</summary>
	public IReadOnlyList<(PlayerRow Row, DateOnly Joining)> ReadIncoming(long clubId)
	{
		var incoming = new List<(PlayerRow, DateOnly)>();
		if (clubId <= 0 || !DuckCareer.TableExists(_connection, "save_future_transfers"))
		{
			return incoming;
		}

		try
		{
			using var command = _connection.CreateCommand();
			// The joining date gets a distinct alias and is read by name, so it cannot clash with
			// a player column in the select list.
			command.CommandText = $"""
				SELECT {SelectList(false, IncomingColumns)}, f.TransferDate AS __JoiningOn
				FROM players {PlayerAlias}
				JOIN save_future_transfers f ON f.UniqueId = {PlayerAlias}.UniqueId
				WHERE f.ClubId = $club
				ORDER BY f.TransferDate, {PlayerAlias}.UniqueId;
				""";
			command.Parameters.Add(new DuckDBParameter("club", clubId));
			using var reader = command.ExecuteReader();
			var ordinals = BuildOrdinalMap(reader);
			var joiningOrdinal = reader.GetOrdinal("__JoiningOn");
			while (reader.Read())
				if (DateOnly.TryParse(reader.GetString(joiningOrdinal), CultureInfo.InvariantCulture, DateTimeStyles.None, out var joining))
					incoming.Add((Materialise(reader, ordinals), joining));
		}
		catch (DuckDBException)
		{
			// A failure partway through the read returns an empty list, never a partial one.
			incoming.Clear();
		}

		return incoming;
	}

	/// <summary>The club's total weekly wage bill, the players counted and how many of them lack a wage.
	/// Players with no wage or contract field set are left out.</summary>
	public (long Total, int Known, int Missing)? ReadClubWageBill(long clubId)
	{
		if (clubId <= 0) return null;
		try
		{
			using var command = _connection.CreateCommand();
			// A row is left out only when wage, contract source and contract date are all NULL.
			// COUNT(*) minus COUNT(wage) counts the kept rows whose wage is NULL. Example: wages
			// 1000, 2000 and NULL, each with a contract source, give (3000, 3, 1). COALESCE turns
			// an all-NULL sum into 0, and the cast keeps the widened SUM a 64-bit value.
			command.CommandText = "SELECT CAST(COALESCE(SUM(WageGbpPerWeek), 0) AS BIGINT), COUNT(*), COUNT(*) - COUNT(WageGbpPerWeek)\nFROM players\nWHERE ClubId = $id\n  AND NOT (WageGbpPerWeek IS NULL AND ContractSource IS NULL AND ContractJoinedDate IS NULL);";
			command.Parameters.AddNamed("$id", clubId);
			using var reader = command.ExecuteReader();
			if (!reader.Read()) return null;
			var total = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
			var known = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
			var missing = Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture);
			// No counted players means no bill at all, so the result is null rather than a bill of
			// zero.
			return known == 0 ? null : (total, known, missing);
		}
		catch (DuckDBException)
		{
			return null;
		}
	}

	/// <summary>The best effective current ability per position at each club of the given club's
	/// division. Null when no position has the column, or the club_state table or the club's division
	/// is absent.</summary>
	public LeagueEffectiveCaDto? ReadLeagueEffectiveCa(long clubId, IReadOnlyList<string> positionKeys)
	{
		// Duplicate keys are collapsed. Keys whose effective-CA column the player table lacks are
		// dropped, so every remaining key names a real column.
		var keys = positionKeys.Distinct(StringComparer.Ordinal)
			.Where(key => _playerColumns.Contains(MatchEngineScoreColumns.EffectiveCaNow(key))).ToList();
		// Columns(...).Any() stands in for a check that the table exists.
		if (keys.Count == 0 || !DuckCareer.Columns(_connection, "club_state").Any()) return null;

		long divisionId;
		string divisionName;
		using (var command = _connection.CreateCommand())
		{
			// The LEFT JOIN keeps a division that has no competitions row; its name then comes
			// back empty. A club with a NULL division yields no row, and so a null result.
			command.CommandText = "SELECT s.DivisionId, COALESCE(c.Name, '')\nFROM club_state s LEFT JOIN competitions c ON c.Id = s.DivisionId\nWHERE s.ClubId = $club AND s.DivisionId IS NOT NULL;";
			command.Parameters.AddNamed("$club", clubId);
			using var reader = command.ExecuteReader();
			if (!reader.Read()) return null;
			divisionId = DuckValues.Int64(reader.GetValue(0));
			divisionName = DuckValues.String(reader.GetValue(1)) ?? string.Empty;
		}

		var selects = new StringBuilder();
		foreach (var key in keys)
		{
			if (selects.Length > 0) selects.Append(" UNION ALL ");
			var column = MatchEngineScoreColumns.EffectiveCaNow(key);
			// Each key becomes one UNION ALL branch tagged with its key. Players with a NULL score
			// for that position are excluded before ranking.
			selects.Append($"SELECT '{key}' AS PositionKey, p.ClubId, p.UniqueId, p.Name, p.{column} AS EffectiveCa ")
				.Append("FROM players p WHERE p.ClubId IN (SELECT ClubId FROM league) ")
				.Append($"AND p.{column} IS NOT NULL");
		}

		using var query = _connection.CreateCommand();
		// QUALIFY keeps one row per position per club: the highest score, with the lower UniqueId
		// winning ties. Two positions over a twenty-club division give at most 40 rows. A club
		// with no scored player at a position has no row for it.
		query.CommandText = $"""
			WITH league AS (SELECT ClubId FROM club_state WHERE DivisionId = $division),
			ranked AS (
			    SELECT * FROM ({selects})
			    QUALIFY ROW_NUMBER() OVER (PARTITION BY PositionKey, ClubId ORDER BY EffectiveCa DESC, UniqueId) = 1
			)
			SELECT r.PositionKey, r.ClubId, COALESCE(NULLIF(c.ShortName, ''), c.Name, ''), r.UniqueId, COALESCE(r.Name, ''),
			       r.EffectiveCa
			FROM ranked r LEFT JOIN clubs c ON c.Id = r.ClubId
			ORDER BY r.PositionKey, r.EffectiveCa DESC, r.ClubId;
			""";
		query.Parameters.AddNamed("$division", divisionId);
		var bests = new List<LeagueClubBestDto>();
		using var rows = query.ExecuteReader();
		while (rows.Read())
			bests.Add(new LeagueClubBestDto(DuckValues.String(rows.GetValue(0)) ?? string.Empty,
				DuckValues.Int64(rows.GetValue(1)), DuckValues.String(rows.GetValue(2)) ?? string.Empty,
				DuckValues.Int64(rows.GetValue(3)), DuckValues.String(rows.GetValue(4)) ?? string.Empty,
				DuckValues.Int32(rows.GetValue(5))));
		return new LeagueEffectiveCaDto(divisionId, divisionName, clubId, bests);
	}

	/// <summary>The manager's competitions won, newest first, with competition names joined at read
	/// time.</summary>
	public IReadOnlyList<ManagerTrophyDto> ReadManagerTrophies()
	{
		// Rows with a NULL or unparseable WonDate get a null date. CompetitionId orders trophies
		// won on the same date.
		using var command = _connection.CreateCommand();
		command.CommandText = """
			SELECT t.CompetitionId, COALESCE(c.Name, ''), t.SeasonStartYear, COALESCE(t.ClubShortName, t.ClubName), t.WonDate
			FROM manager_trophies t
			LEFT JOIN competitions c ON c.Id = t.CompetitionId
			ORDER BY t.WonDate DESC, t.CompetitionId;
			""";
		var trophies = new List<ManagerTrophyDto>();
		using var reader = command.ExecuteReader();
		while (reader.Read())
			trophies.Add(new ManagerTrophyDto(reader.GetInt64(0), reader.GetString(1), (int)reader.GetInt64(2),
				reader.IsDBNull(3) ? null : reader.GetString(3),
				reader.IsDBNull(4) || !DateOnly.TryParse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.None, out var won) ? null : won));
		return trophies;
	}
}
