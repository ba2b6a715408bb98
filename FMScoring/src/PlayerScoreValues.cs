/*
 * Maps computed column names to delegates that read or write one value of a PlayerScores. The
 * static Readers registry is built once, when the type is first used, by BuildReaders: it walks
 * RolePlaybook groups, TacticScoreCatalog entries and match-engine skills, and adds a fixed set of
 * named columns. For and WritersFor send a caller's column list through Values and turn each Value
 * into either a boxed reader or a slot writer, keeping the caller's order. Each Value holds
 * exactly one getter, either an int? getter or a string getter.
 */
using System.Collections.Generic;

using IxreVia.Contracts;

using FMPlayerDb;

namespace FMScoring;

/// <summary>
/// Reads and writes computed columns by name, through a registry built from the same column classes the
/// rest of the backroom addresses them by.
/// </summary>
public static class PlayerScoreValues
{
	/// <summary>
	/// The value of every column named, in the order given.
	/// </summary>
	public static Func<PlayerScores, object>[] For(IEnumerable<string> columns)
	{
		// The output matches the input one to one, so a name given twice yields two delegates. For
		// example, ["Reliability", "BestPosition"] gives the Reliability reader at index 0.
		return Values(columns)
			.Select(value => (Func<PlayerScores, object>)value.Read)
			.ToArray();
	}

	/// <summary>
	/// Typed writers for the same columns, each setting its value on a <see cref="DuckRowWriter"/> slot.
	/// </summary>
	public static Action<PlayerScores, DuckRowWriter, int>[] WritersFor(IEnumerable<string> columns)
	{
		// The writer at index i gets the slot number from the caller, so the caller's slot order
		// must match the columns passed here.
		return Values(columns)
			.Select(value => (Action<PlayerScores, DuckRowWriter, int>)value.Write)
			.ToArray();
	}

	private static Value[] Values(IEnumerable<string> columns)
	{
		return columns.Select(column =>
		{
			// Every name is resolved before any delegate is returned because ToArray forces the
			// whole list. One unknown name throws, and the caller gets no partial result.
			if (!Readers.TryGetValue(column, out var value))
			{
				throw new InvalidOperationException(
					$"Computed column '{column}' has no value on {nameof(PlayerScores)} to write into " +
					$"it. {nameof(PlayerScoreColumns)} and {nameof(RolePlaybook)} have drifted apart.");
			}

			return value;
		}).ToArray();
	}

	/// <summary>
	/// Overloads keep the Value invariant: each one sets exactly one getter and passes null for the
	/// other.
	/// </summary>
	private static Value Of(Func<PlayerScores, int?> whole) => new(whole, null);

	private static Value Of(Func<PlayerScores, string> text) => new(null, text);

	private static Dictionary<string, Value> BuildReaders()
	{
		// Ordinal comparison makes lookups exact and case-sensitive, so "bestposition" would not
		// match "BestPosition".
		var readers = new Dictionary<string, Value>(StringComparer.Ordinal);
		var groups = RolePlaybook.Groups;

		for (var group = 0; group < groups.Count; group++)
		{
			// The loop variable is copied because a C# for-loop shares one variable across
			// iterations. Without the copy, every lambda would read groups.Count and index past
			// the end.
			var index = group;
			var key = groups[group].Key;

			// Assigning through the indexer means a column name produced twice keeps only the
			// entry written last, with no error.
			readers[PlayerScoreColumns.Score(key)] = Of(scores => scores.Assignment[index]);
			readers[PlayerScoreColumns.ScoreInPossession(key)] = Of(scores => scores.InPossession[index]);
			readers[PlayerScoreColumns.ScoreOutOfPossession(key)] = Of(scores => scores.OutOfPossession[index]);
			readers[PlayerScoreColumns.BestRoleInPossession(key)] = Of(scores => scores.BestRoleInPossession[index]);
			readers[PlayerScoreColumns.BestRoleOutOfPossession(key)] = Of(scores => scores.BestRoleOutOfPossession[index]);

			for (var role = 0; role < groups[group].InPossession.Length; role++)
			{
				var slot = role;
				readers[groups[group].InPossession[slot].Column] = Of(scores => scores.RolesInPossession[index][slot]);
			}

			for (var role = 0; role < groups[group].OutOfPossession.Length; role++)
			{
				var slot = role;
				readers[groups[group].OutOfPossession[slot].Column] = Of(scores => scores.RolesOutOfPossession[index][slot]);
			}

			for (var role = 0; role < groups[group].InPossession.Length; role++)
			{
				var slot = role;
				readers[PlayerScoreColumns.FmRoleRating(key, ScoringPhase.InPossession, groups[group].InPossession[slot].Id)] =
					Of(scores => scores.RoleRatingsInPossession[index][slot]);
			}

			for (var role = 0; role < groups[group].OutOfPossession.Length; role++)
			{
				var slot = role;
				readers[PlayerScoreColumns.FmRoleRating(key, ScoringPhase.OutOfPossession, groups[group].OutOfPossession[slot].Id)] =
					Of(scores => scores.RoleRatingsOutOfPossession[index][slot]);
			}
		}

		readers["BestPosition"] = Of(scores => scores.BestPosition);
		readers["BestPositionKey"] = Of(scores => scores.BestPositionKey);
		readers["BestPositionScore"] = Of(scores => scores.BestPositionScore);
		readers["DevelopmentScore"] = Of(scores => scores.Development);
		readers["TacticalAbility"] = Of(scores => scores.TacticalAbility);
		readers["Reliability"] = Of(scores => scores.Reliability);

		var tactics = TacticScoreCatalog.All;

		for (var tactic = 0; tactic < tactics.Count; tactic++)
		{
			var index = tactic;

			// A tactic with no score for this player makes all three of its columns read null
			// instead of throwing.
			readers[tactics[index].OverallColumn] = Of(scores => scores.Tactics[index] is { } score ? score.Overall : null);
			readers[tactics[index].InPossessionColumn] = Of(scores => scores.Tactics[index] is { } score ? score.InPossession : null);
			readers[tactics[index].OutOfPossessionColumn] = Of(scores => scores.Tactics[index] is { } score ? score.OutOfPossession : null);
		}

		for (var group = 0; group < groups.Count; group++)
		{
			var index = group;
			var key = groups[group].Key;

			readers[MatchEngineScoreColumns.Raw(key)] = Of(scores => scores.MatchEngineRaw[index]);
			readers[MatchEngineScoreColumns.Adjusted(key)] = Of(scores => scores.MatchEngineAdjusted[index]);
			readers[MatchEngineScoreColumns.Familiarity(key)] = Of(scores => scores.MatchEngineFamiliarity[index]);
		}

		readers["MeAbility"] = Of(scores => scores.MatchEngineAbility);
		readers["MeAbilityRaw"] = Of(scores => scores.MatchEngineAbilityRaw);
		readers["MeBestPosition"] = Of(scores => scores.MatchEngineBestPosition);
		readers["MeBestPositionKey"] = Of(scores => scores.MatchEngineBestPositionKey);
		readers["MeBestFamiliarPosition"] = Of(scores => scores.MatchEngineBestFamiliarPosition);
		readers["MeBestFamiliarPositionKey"] = Of(scores => scores.MatchEngineBestFamiliarPositionKey);

		var skills = MatchEngineSkillScoreColumns.Skills;

		for (var skill = 0; skill < skills.Count; skill++)
		{
			var index = skill;
			readers[MatchEngineSkillScoreColumns.Raw(skills[index])] = Of(scores => scores.MatchEngineSkillRaw[index]);
		}

		readers["MeSkillPosition"] = Of(scores => scores.MatchEngineSkillPositionKey);

		return readers;
	}

	/// <summary>
	/// Declared after BuildReaders but filled when the class initialises, so the registry exists
	/// before For or WritersFor can run.
	/// </summary>
	private static readonly Dictionary<string, Value> Readers = BuildReaders();

	// A computed column is exactly one of the two scalar kinds, so its reader carries whichever is set and
	// writes to the matching writer without knowing the shape of the value it holds.

	private sealed class Value(Func<PlayerScores, int?>? whole, Func<PlayerScores, string>? text)
	{
		public object Read(PlayerScores scores)
		{
			// The text! suppression relies on the Of overloads, which never leave both getters
			// null. A null int? boxes to a null object.
			return whole is not null ? whole(scores) : text!(scores);
		}

		public void Write(PlayerScores scores, DuckRowWriter writer, int slot)
		{
			if (whole is not null)
			{
				// Passing int? and string separately lets the compiler pick the matching
				// DuckRowWriter.Set overload for each, without a runtime type check on a boxed
				// value.
				writer.Set(slot, whole(scores));
			}
			else
			{
				writer.Set(slot, text!(scores));
			}
		}
	}
}
