/*
 * Pairs each tactic declared in PlayerScoreColumns.Tactics with the provider whose Id matches,
 * once, when All is first initialised. Each pair resolves the provider's attribute names to
 * storage indices and derives its three column names from the declared suffix. An unmatched
 * declaration, an unmatched provider or an unknown attribute throws, so All surfaces the error as
 * a TypeInitializationException on first access.
 */
using System.Linq;
using IxreVia.Contracts;

namespace FMScoring;

/// <summary>
/// Binds each tactic declared in <see cref="PlayerScoreColumns"/> to the
/// provider that scores it. The two lists must match <b>exactly</b>: a tactic
/// on one side without the other is an error, not a skipped column.
/// </summary>
public static class TacticScoreCatalog
{
    public sealed record RegisteredTactic(
        ITacticScoreProvider Provider,
        string DisplayName,
        string OverallColumn,
        string InPossessionColumn,
        string OutOfPossessionColumn,
        // Storage indices from ScoringAttributes.
        int[] RequiredAttributes);

    /// <summary>
    /// A new tactic needs an entry here and a declaration in the schema, or Build throws.
    /// </summary>
    private static readonly ITacticScoreProvider[] Providers = [new Autumn45TacticScoreProvider()];

    public static IReadOnlyList<RegisteredTactic> All { get; } = Build();

    private static List<RegisteredTactic> Build()
    {
        var all = new List<RegisteredTactic>(PlayerScoreColumns.Tactics.Count);
        foreach (var declared in PlayerScoreColumns.Tactics)
        {
            // Ids compare by ordinal equality; if two providers share an Id, the first one wins.
            var provider = Providers.FirstOrDefault(p => p.Id == declared.Id)
                ?? throw new InvalidOperationException(
                    $"Tactic '{declared.Id}' has columns in the schema but no {nameof(ITacticScoreProvider)} " +
                    "to fill them. Register one, or drop it from the schema.");
            // ToArray runs the lazy Select at once, so an unknown attribute throws inside Build.
            var required = provider.RequiredAttributes.Select(name =>
            {
                int index = ScoringAttributes.IndexOf(name);
                if (index < 0)
                    throw new InvalidOperationException(
                        $"Tactic '{provider.Id}' requires attribute '{name}', which is not a stored attribute.");
                return index;
            }).ToArray();
            all.Add(new RegisteredTactic(
                provider,
                declared.DisplayName,
                PlayerScoreColumns.Tactic(declared.ColumnSuffix),
                PlayerScoreColumns.TacticInPossession(declared.ColumnSuffix),
                PlayerScoreColumns.TacticOutOfPossession(declared.ColumnSuffix),
                required));
        }
        // This reverse check catches providers with no declared columns, which the first loop
        // cannot see.
        foreach (var provider in Providers)
            if (all.All(r => r.Provider.Id != provider.Id))
                throw new InvalidOperationException(
                    $"Tactic provider '{provider.Id}' has no columns declared in " +
                    $"{nameof(PlayerScoreColumns)}.{nameof(PlayerScoreColumns.Tactics)}.");
        // The order follows the schema's declaration order.
        return all;
    }
}
