using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FMDatabase.EllaDex;

/// <summary>
/// What a squad registration must satisfy, in the game's own terms.
/// </summary>
/// <param name="Id">The rule type's id, the key in <c>squad_selection_types.json</c>.</param>
public sealed record SquadRuleType(
   int Id,
   string Identifier,
   string Name,
   SquadRuleScope Scope,
   SquadRuleSubject Subject)
{
   /// <summary>
   /// The rule can refuse a player: its <see cref="Subject"/> is a specific category, or its
   /// identifier is about nationality or an age band.
   /// </summary>
   public bool CouldTurnOnThePlayer => Subject is not (SquadRuleSubject.Everyone or SquadRuleSubject.Unsupported)
                                       || Identifier.Contains("foreign", StringComparison.Ordinal)
                                       || Identifier.Contains("eec", StringComparison.Ordinal)
                                       || Identifier.Contains("non_eu", StringComparison.Ordinal)
                                       || Identifier.Contains("international", StringComparison.Ordinal)
                                       || Identifier.Contains("naturalised", StringComparison.Ordinal)
                                       || Identifier.Contains("asian", StringComparison.Ordinal)
                                       || Identifier.Contains("chinese", StringComparison.Ordinal)
                                       || Identifier.Contains("national", StringComparison.Ordinal)
                                       || Identifier.Contains("domestic", StringComparison.Ordinal)
                                       || SquadSelectionTypes.AgeBand().IsMatch(Identifier);

   /// <summary>
   /// Only registration and season-quota rules count; matchday and roster-size rules never do.
   /// </summary>
   public bool CanBlockASigning => Scope is SquadRuleScope.Registration or SquadRuleScope.SeasonQuota;
}

/// <summary>
/// The squad selection rule types, read from a bundled catalogue.
/// </summary>
/// <remarks>
/// Requires an embedded 'squad_selection_types.json' resource in the assembly.
/// </remarks>
public static partial class SquadSelectionTypes
{
   /// <summary>The bundled catalogue's entry, <c>null</c> for an id it does not hold.</summary>
   public static SquadRuleType? Find(int id) => Catalogue.Value.TryGetValue(id, out var type) ? type : null;

   public static int Count => Catalogue.Value.Count;
   public static IEnumerable<SquadRuleType> All => Catalogue.Value.Values;

   /// <summary>
   /// Loaded on the first use of Find, Count or All. Lazy caches a failure, so a missing resource
   /// throws again on every later access.
   /// </summary>
   private static readonly Lazy<IReadOnlyDictionary<int, SquadRuleType>> Catalogue = new(Load);

   private static IReadOnlyDictionary<int, SquadRuleType> Load()
   {
      Assembly assembly = Assembly.GetExecutingAssembly();

      // Matched by suffix, so the resource's namespace prefix does not matter. If several
      // resources match, the first is used.
      string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("squad_selection_types.json", StringComparison.Ordinal))
                        ?? throw new InvalidOperationException("Embedded squad_selection_types.json is missing.");

      using Stream stream = assembly.GetManifestResourceStream(resource)!;
      using JsonDocument document = JsonDocument.Parse(stream);

      Dictionary<int, SquadRuleType> catalogue = new();

      foreach (JsonProperty pair in document.RootElement.EnumerateObject())
      {
         // Keys that are not integers are skipped. Keys such as "1" and "01" both give 1, and the
         // later one overwrites the earlier.
         if (!int.TryParse(pair.Name, out int id)) continue;

         // GetProperty throws when "id" is absent. A null id becomes the empty identifier, which
         // scopes as Other and classifies as Unsupported.
         string identifier = pair.Value.GetProperty("id").GetString() ?? "";
         // The name falls back to the identifier.
         string name = pair.Value.GetProperty("name").GetString() ?? identifier;

         catalogue[id] = new SquadRuleType(id, identifier, name, ScopeOf(identifier), Classify(identifier));
      }

      return catalogue;
   }

   /// <summary>
   /// The scope, from the identifier's name and suffix.
   /// </summary>
   private static SquadRuleScope ScopeOf(string identifier)
   {
      // Exact names are tested first, ahead of any suffix test.
      if (identifier is "max_squad_size" or "min_squad_size")
         return SquadRuleScope.RosterSize;

      // For example, foreign_players_in_11 is a matchday rule.
      if (identifier.EndsWith("_in_match_squad", StringComparison.Ordinal) || identifier.EndsWith("_in_11", StringComparison.Ordinal) || identifier.EndsWith("_on_bench", StringComparison.Ordinal) || identifier.EndsWith("_starting_11", StringComparison.Ordinal))
         return SquadRuleScope.Matchday;

      if (identifier.EndsWith("_in_season", StringComparison.Ordinal) || identifier.EndsWith("_in_window", StringComparison.Ordinal) || identifier.EndsWith("_per_season", StringComparison.Ordinal))
         return SquadRuleScope.SeasonQuota;

      // For example, under_21_players_in_squad is a registration rule; an identifier with no known
      // suffix is Other.
      return identifier.EndsWith("_in_squad", StringComparison.Ordinal) ? SquadRuleScope.Registration : SquadRuleScope.Other;
   }

   /// <summary>
   /// The subject, from the identifier, because the bundled catalogue does not carry one.
   /// </summary>
   private static SquadRuleSubject Classify(string identifier) => identifier switch
   {
      "all_foreign_players_in_squad" or "foreign_players_registered_per_season" or "foreign_players_registered_in_window" => SquadRuleSubject.Foreign,
      "all_foreign_gks_in_squad" => SquadRuleSubject.ForeignGoalkeeper,
      "non_eec_players_in_squad" or "non_eu_players_signed_from_abroad_per_season" => SquadRuleSubject.NonEuropeanUnion,
      "non_eec_players_except_u23_in_squad" => SquadRuleSubject.NonEuropeanUnionOver23,
      "max_squad_size" or "min_squad_size" => SquadRuleSubject.Everyone,
      _ => SquadRuleSubject.Unsupported,
   };

   /// <summary>
   /// Matches the over/under age band identifiers, e.g. <c>under_21_players_in_squad</c>.
   /// </summary>
   [GeneratedRegex(@"^(over|under)_(\d+)_players_in_squad$", RegexOptions.CultureInvariant)]
   internal static partial Regex AgeBand();
}
