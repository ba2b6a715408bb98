using System.Globalization;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// Moves filters between the levels of a player-search profile. A profile's filters live
/// at a shared level and at per-tier levels (now, youth). <see cref="Merge"/> lays a tier
/// over the shared level, <c>Split</c> routes an edited snapshot back by key,
/// <see cref="Move"/> shifts one key between levels and <see cref="Chips"/> describes every
/// active filter as a removable chip.
///
/// Scope keys (role fit) belong to the squad scope rather than to any level.
/// </summary>
public static class ProfileFilters
{
	/// <summary>
	/// The blank base for rebuilt levels, and the source Remove copies from to clear a key.
	/// </summary>
	public static PlayerSearchSnapshot Empty { get; } = new();

	/// <summary>
	/// Prefixes for the keys that address a single row of the attribute or score matrix.
	/// </summary>
	public const string AttributePrefix = "attr:";

	public const string ScorePrefix = "score:";

	/// <summary>
	/// Every key the snapshot currently sets, in a stable order: identity columns,
	/// dedicated filters, the effective-CA floor, skill bands and the matrix rows.
	/// </summary>
	public static IReadOnlyList<string> Keys(PlayerSearchSnapshot snapshot)
	{
		var keys = new List<string>();
		foreach (var filter in snapshot.IdentityFilters)
			keys.Add(filter);

		// "inShortlist" is never listed. Merge, Split, Move and Chips all walk these keys, so they
		// all drop it.
		foreach (var filter in snapshot.DedicatedFilters)
			if (filter != "inShortlist" && !keys.Contains(filter))
				keys.Add(filter);

		// A flag already in the lists keeps "effectiveCa" listed even when the floor is 0.
		// Describe then returns empty for it.
		if (snapshot.MinEffectiveCa > 0 && !keys.Contains("effectiveCa"))
			keys.Add("effectiveCa");

		foreach (var skill in snapshot.SkillBandMinimums.Keys)
		{
			var key = "skill:" + skill;
			if (!keys.Contains(key)) keys.Add(key);
		}

		keys.AddRange(snapshot.AttributeFilters.Select(r => AttributePrefix + r.Key));
		keys.AddRange(snapshot.ScoreFilters.Select(r => ScorePrefix + r.Key));
		return keys;
	}

	public static bool IsScopeKey(string key)
	{
		// Any key starting with "roleFit" counts, using an ordinal, case-sensitive match.
		return key.StartsWith("roleFit", StringComparison.Ordinal);
	}

	/// <summary>The effective filter set: both levels laid together, each key once, in order.</summary>
	public static PlayerSearchSnapshot Merge(PlayerSearchSnapshot shared, PlayerSearchSnapshot tier)
	{
		ArgumentNullException.ThrowIfNull(shared);
		ArgumentNullException.ThrowIfNull(tier);

		// Only the shared level's scopes and scope flags survive. The tier's scope keys are
		// skipped below, and its other keys overwrite shared's one by one.
		var merged = Strip(shared);
		foreach (var key in Keys(tier))
			if (!IsScopeKey(key))
				merged = Copy(tier, merged, key);
		return merged;
	}

	/// <summary>
	/// Route an edited snapshot back into the two levels, keeping on the shared level
	/// every key that lived there before the edit.
	/// </summary>
	public static (PlayerSearchSnapshot Shared, PlayerSearchSnapshot Now) Split(
		PlayerSearchSnapshot edited, PlayerSearchSnapshot sharedBefore)
	{
		ArgumentNullException.ThrowIfNull(sharedBefore);
		// Only keys that were shared before the edit stay shared; a key first added in the edit
		// goes to Now.
		return Split(edited, Keys(sharedBefore).ToHashSet(StringComparer.Ordinal));
	}

	/// <summary>
	/// Route an edited snapshot back into the two levels: scope keys and the given shared
	/// keys go to the shared level, everything else to the Now level.
	/// </summary>
	public static (PlayerSearchSnapshot Shared, PlayerSearchSnapshot Now) Split(
		PlayerSearchSnapshot edited, IReadOnlySet<string> sharedKeys)
	{
		ArgumentNullException.ThrowIfNull(edited);
		ArgumentNullException.ThrowIfNull(sharedKeys);

		// Scopes go to the shared level whole, so Now never carries scopes.
		var shared = Empty with { Scopes = edited.Scopes.ToList() };
		var now = Empty;
		foreach (var key in Keys(edited))
			if (IsScopeKey(key) || sharedKeys.Contains(key)) shared = Copy(edited, shared, key);
			else now = Copy(edited, now, key);
		return (shared, now);
	}

	/// <summary>Move one key to a level, removing it from the others.</summary>
	public static (PlayerSearchSnapshot Shared, PlayerSearchSnapshot Now, PlayerSearchSnapshot Youth) Move(
		PlayerSearchSnapshot shared, PlayerSearchSnapshot now, PlayerSearchSnapshot youth, string key, ProfileFilterTier to)
	{
		// Scope keys never move; they stay with the squad scope.
		if (IsScopeKey(key)) return (shared, now, youth);
		// When a key is set on more than one level, the shared level's value wins, then now, then
		// youth; the others' copies are dropped below.
		var source = Keys(shared).Contains(key) ? shared : Keys(now).Contains(key) ? now : youth;
		// A key set on no level leaves all three levels unchanged.
		if (!Keys(source).Contains(key)) return (shared, now, youth);
		// Remove from every level before the copy, so the key ends up on exactly one level.
		// `source` still holds its value from before the removal, so the copy reads the original.
		shared = Remove(shared, key);
		now = Remove(now, key);
		youth = Remove(youth, key);
		switch (to)
		{
			case ProfileFilterTier.Shared: shared = Copy(source, shared, key); break;
			case ProfileFilterTier.Now: now = Copy(source, now, key); break;
			default: youth = Copy(source, youth, key); break;
		}
		return (shared, now, youth);
	}

	/// <summary>One removable chip per active filter on each level, tagged with the level it lives on.</summary>
	public static IReadOnlyList<ProfileFilterChip> Chips(
		PlayerSearchSnapshot shared, PlayerSearchSnapshot now, PlayerSearchSnapshot youth)
	{
		var chips = new List<ProfileFilterChip>();
		void Add(PlayerSearchSnapshot snapshot, ProfileFilterTier tier)
		{
			foreach (var key in Keys(snapshot))
			{
				if (IsScopeKey(key))
				{
					// Role fit rides on the squad scope rather than the snapshot itself,
					// so it needs its own chip here.
					var scope = snapshot.Scopes.FirstOrDefault();
					// Only the first scope is read, so each scope key shows that scope's floor. A
					// floor of 0 gives no chip.
					if (scope is not null && scope.MinRoleFit > 0)
						chips.Add(new ProfileFilterChip(key, $"Role fit {scope.MinRoleFit}+", tier));
					continue;
				}
				var text = Describe(snapshot, key);
				// A key can be flagged while holding no value; such keys get no chip.
				if (text.Length > 0) chips.Add(new ProfileFilterChip(key, text, tier));
			}
		}

		Add(shared, ProfileFilterTier.Shared);
		Add(now, ProfileFilterTier.Now);
		Add(youth, ProfileFilterTier.Youth);
		return chips;
	}

	/// <summary>The label half of a chip. Empty means the key is not actually set.</summary>
	public static string Describe(PlayerSearchSnapshot s, string key)
	{
		switch (key)
		{
			case "Name": return s.Search.Length > 0 ? $"Name: {s.Search}" : string.Empty;
			case "Club":
				return s.HasNoClub ? "No club" : s.ClubSearch.Length > 0 ? $"Club: {s.ClubSearch}" : string.Empty;
			case "PositionSummary":
				return s.PositionFilters.Count > 0 ? string.Join(", ", s.PositionFilters) : string.Empty;
			// "Any" counts as unset.
			case "Nation": return s.NationFilter is { Length: > 0 } and not "Any" ? s.NationFilter : string.Empty;
			case "Gender": return s.GenderFilter is { Length: > 0 } and not "Any" ? s.GenderFilter : string.Empty;
			case "Traits": return s.TraitFilters.Count > 0 ? string.Join(", ", s.TraitFilters) : string.Empty;
			case "SquadFitRank":
				return s.WorstSquadFitRank is { } worst ? $"Squad fit top {worst}" : string.Empty;
			case "JoinLikelihoodBand":
				return s.JoinLikelihoodBandFilters.Count > 0
					? $"{InterestLabel(s.JoinInterestKind)}: {string.Join(", ", JoinLikelihoodColumns.CurrentBands(s.JoinLikelihoodBandFilters))}"
					: string.Empty;
			case "WorkPermitStatus":
				// The list may be null; an empty or null list gives no label.
				return s.WorkPermitFilters is { Count: > 0 } permits
					? $"Permit (est.): {string.Join(", ", permits.SelectMany(WorkPermitColumns.Upgrade).Distinct())}"
					: string.Empty;
			case "Age": return Range("Age", s.MinAge, s.MaxAge, ceiling: 100);
			case "HeightCm": return Range("Height", s.MinHeightCm, s.MaxHeightCm, 0, " cm");
			case "CurrentAbility": return Range("CA", s.MinCurrentAbility, s.MaxCurrentAbility, 200);
			case "PotentialAbility": return Range("PA", s.MinPotentialAbility, s.MaxPotentialAbility, 200);
			case "WageGbpPerWeek": return MoneyRange("Wage", s.MinWageGbpPerWeek, s.MaxWageGbpPerWeek, "/wk");
			case "AskingPriceGbp": return MoneyRange("Asking", s.MinAskingPriceGbp, s.MaxAskingPriceGbp, string.Empty);
			case "CurrentReputation": return Range("Rep", s.MinCurrentReputation, s.MaxCurrentReputation, 10000);
			case "WorldReputation": return Range("World rep", s.MinWorldReputation, s.MaxWorldReputation, 10000);
			case "effectiveCa": return s.MinEffectiveCa > 0 ? $"Eff CA {s.MinEffectiveCa}+" : string.Empty;
		}

		if (key.StartsWith("skill:", StringComparison.Ordinal))
		{
			var column = key["skill:".Length..];
			return s.SkillBandMinimums.TryGetValue(column, out var band)
				? $"{column} {SkillBands.Name(band)}+" : string.Empty;
		}

		if (key.StartsWith(AttributePrefix, StringComparison.Ordinal))
			return Row(s.AttributeFilters, key[AttributePrefix.Length..]);
		if (key.StartsWith(ScorePrefix, StringComparison.Ordinal))
			return Row(s.ScoreFilters, key[ScorePrefix.Length..]);

		return string.Empty;
	}

	/// <summary>The label for an interest filter, naming its kind when one is set.</summary>
	private static string InterestLabel(JoinInterestKind kind) => kind == default
		? "Interest" : "Interest (" + JoinLikelihoodColumns.KindShort(kind).ToLowerInvariant() + ")";

	private static string Row(List<PlayerSearchRowSnapshot> rows, string column)
	{
		var row = rows.FirstOrDefault(r => r.Key == column);
		if (row is null) return string.Empty;
		// Falls back to the matching column's name, then to the raw column key.
		var name = PlayerColumns.ProfileScoreLabel(column)
			?? PlayerColumns.All.FirstOrDefault(c => c.VisibilityKey == column)?.Name ?? column;
		// With both bounds set, equal values still print as a range, for example "X 5–5".
		return row.Min is { } min && row.Max is { } max ? $"{name} {min}–{max}"
			: row.Min is { } floor ? $"{name} {floor}+"
			: row.Max is { } ceiling ? $"{name} ≤ {ceiling}" : string.Empty;
	}

	/// <summary>
	/// A max at or above the ceiling counts as no upper bound, and a ceiling of 0 means there is
	/// none. For example, CA 120 to 200 with ceiling 200 gives "CA 120+", and Age 0 to 100 gives an
	/// empty label.
	/// </summary>
	private static string Range(string name, int min, int max, int ceiling, string unit = "") =>
		min > 0 && max > 0 && (ceiling == 0 || max < ceiling) ? $"{name} {min}–{max}{unit}"
			: min > 0 ? $"{name} {min}+{unit}"
			: max > 0 && (ceiling == 0 || max < ceiling) ? $"{name} ≤ {max}{unit}" : string.Empty;

	private static string MoneyRange(string name, int min, int max, string suffix) =>
		min > 0 && max > 0 ? $"{name} {Money(min)}–{Money(max)}{suffix}"
			: min > 0 ? $"{name} {Money(min)}+{suffix}"
			: max > 0 ? $"{name} ≤ {Money(max)}{suffix}" : string.Empty;

	public static string Money(int gbp)
	{
		// For example, 1500000 gives "£1.5m" and 2000000 gives "£2m". 1040000 gives "£1m" because
		// "0.#" keeps one decimal.
		if (gbp >= 1000000) return "£" + (gbp / 1000000.0).ToString(gbp % 1000000 == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + "m";
		if (gbp >= 1000) return "£" + (gbp / 1000.0).ToString(gbp % 1000 == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + "k";
		// Zero and negative amounts print as whole pounds, for example "£0".
		return "£" + gbp.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>The snapshot rebuilt key by key over its squad scopes, keeping the scope keys
	/// among its dedicated filters.</summary>
	private static PlayerSearchSnapshot Strip(PlayerSearchSnapshot shared)
	{
		// Only listed keys are copied over. Scope flags are re-added below because Copy carries no
		// scope values.
		var stripped = Empty with { Scopes = shared.Scopes.ToList() };
		foreach (var key in Keys(shared))
			if (!IsScopeKey(key)) stripped = Copy(shared, stripped, key);
		return stripped with
		{
			DedicatedFilters = stripped.DedicatedFilters
				.Concat(shared.DedicatedFilters.Where(IsScopeKey)).Distinct(StringComparer.Ordinal).ToList()
		};
	}

	/// <summary>Copy one key's value between snapshots, keeping its presence flag in step.</summary>
	public static PlayerSearchSnapshot Copy(PlayerSearchSnapshot from, PlayerSearchSnapshot to, string key)
	{
		if (IsScopeKey(key))
			return to with { DedicatedFilters = WithItem(to.DedicatedFilters, key) };

		if (key.StartsWith(AttributePrefix, StringComparison.Ordinal))
		{
			var column = key[AttributePrefix.Length..];
			// The target's rows for this column are replaced by the source's. If the source has
			// none, the row is removed, which is what Remove relies on.
			var rows = to.AttributeFilters.Where(r => r.Key != column).ToList();
			rows.AddRange(from.AttributeFilters.Where(r => r.Key == column));
			return to with { AttributeFilters = rows };
		}

		if (key.StartsWith(ScorePrefix, StringComparison.Ordinal))
		{
			var column = key[ScorePrefix.Length..];
			var rows = to.ScoreFilters.Where(r => r.Key != column).ToList();
			rows.AddRange(from.ScoreFilters.Where(r => r.Key == column));
			return to with { ScoreFilters = rows };
		}

		if (key.StartsWith("skill:", StringComparison.Ordinal))
		{
			var column = key["skill:".Length..];
			var skills = new Dictionary<string, SkillBand>(to.SkillBandMinimums, StringComparer.Ordinal);
			// A band missing in the source clears it in the target, yet the key's flag is still
			// added.
			if (from.SkillBandMinimums.TryGetValue(column, out var band)) skills[column] = band;
			else skills.Remove(column);
			return to with { SkillBandMinimums = skills, DedicatedFilters = WithItem(to.DedicatedFilters, key) };
		}

		if (key == "effectiveCa")
			return to with
			{
				MinEffectiveCa = from.MinEffectiveCa,
				IncludeRetrainable = from.IncludeRetrainable,
				DedicatedFilters = WithItem(to.DedicatedFilters, key)
			};

		var copied = key switch
		{
			"Name" => to with { Search = from.Search },
			"Club" => to with { ClubSearch = from.ClubSearch, HasNoClub = from.HasNoClub },
			"PositionSummary" => to with { PositionFilters = from.PositionFilters.ToList() },
			"Nation" => to with { NationFilter = from.NationFilter },
			"Gender" => to with { GenderFilter = from.GenderFilter },
			"Traits" => to with { TraitFilters = from.TraitFilters.ToList() },
			"SquadFitRank" => to with { WorstSquadFitRank = from.WorstSquadFitRank },
			"JoinLikelihoodBand" => to with { JoinLikelihoodBandFilters = from.JoinLikelihoodBandFilters.ToList(), JoinInterestKind = from.JoinInterestKind },
			"WorkPermitStatus" => to with { WorkPermitFilters = (from.WorkPermitFilters ?? new()).ToList() },
			"Age" => to with { MinAge = from.MinAge, MaxAge = from.MaxAge },
			"HeightCm" => to with { MinHeightCm = from.MinHeightCm, MaxHeightCm = from.MaxHeightCm },
			"CurrentAbility" => to with { MinCurrentAbility = from.MinCurrentAbility, MaxCurrentAbility = from.MaxCurrentAbility },
			"PotentialAbility" => to with { MinPotentialAbility = from.MinPotentialAbility, MaxPotentialAbility = from.MaxPotentialAbility },
			"WageGbpPerWeek" => to with { MinWageGbpPerWeek = from.MinWageGbpPerWeek, MaxWageGbpPerWeek = from.MaxWageGbpPerWeek },
			"AskingPriceGbp" => to with { MinAskingPriceGbp = from.MinAskingPriceGbp, MaxAskingPriceGbp = from.MaxAskingPriceGbp },
			"CurrentReputation" => to with { MinCurrentReputation = from.MinCurrentReputation, MaxCurrentReputation = from.MaxCurrentReputation },
			"WorldReputation" => to with { MinWorldReputation = from.MinWorldReputation, MaxWorldReputation = from.MaxWorldReputation },
			_ => to
		};
		// Every key that reaches the switch gets an identity flag, even one the switch does not
		// know. Matrix, skill, effective-CA and scope keys return earlier and are not flagged
		// here.
		return copied with { IdentityFilters = WithItem(copied.IdentityFilters, key) };
	}

	/// <summary>Remove one key from a snapshot's values and presence flags.</summary>
	public static PlayerSearchSnapshot Remove(PlayerSearchSnapshot s, string key)
	{
		// Copying from Empty resets the key's values. Copy also adds the key to a presence list,
		// so it is filtered back out of both lists here.
		var stripped = Copy(Empty, s, key);
		return stripped with
		{
			IdentityFilters = stripped.IdentityFilters.Where(k => k != key).ToList(),
			DedicatedFilters = stripped.DedicatedFilters.Where(k => k != key).ToList()
		};
	}

	private static List<string> WithItem(List<string> items, string item) =>
		items.Contains(item, StringComparer.Ordinal) ? items.ToList() : [.. items, item];
}
