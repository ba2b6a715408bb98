using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts.Reference;
using FMDatabase;

namespace FMPlayerDb;

/// <summary>
/// Turns the game database's name index into the census DTO. It decides
/// which nations get a census and which names each nation carries.
/// </summary>
public static class NameCensusMapper
{
    /// <summary>
    /// The greatest number of names taken for each nation, for first names
    /// and for surnames separately.
    /// </summary>
    public const int NamesPerNation = 300;

    public static NameCensusDto ToDto(
        int gameDatabaseVersion, NationNameIndex index, NameTables names, NationTable nations)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(nations);

        var byNation = new Dictionary<int, NationNamesDto>();

        foreach (var nation in index.Nations)
        {
            // The cap applies before blank names are dropped in Entries, so a nation can carry
            // fewer than NamesPerNation names.
            var firstNames = Entries(index.FirstNames(nation, NamesPerNation), names.FirstName);
            var surnames = Entries(index.Surnames(nation, NamesPerNation), names.Surname);

            // A nation that has no names in either list is left out.
            if (firstNames.Count == 0 || surnames.Count == 0)
                continue;

            // Falls back to the numeric nation id when the nation table has no name.
            byNation[nation] = new NationNamesDto(
                nations.Name(nation) ?? nation.ToString(),
                firstNames,
                surnames);
        }

        return new NameCensusDto(gameDatabaseVersion, byNation);
    }

    /// <summary>
    /// Keeps the index's order. Only names whose text is blank or missing are dropped.
    /// </summary>
    private static List<NameEntryDto> Entries(
        IReadOnlyList<(uint ItemIndex, int Count)> counted, Func<uint, string?> text)
        => counted
            .Select(entry => (entry.ItemIndex, entry.Count, Text: text(entry.ItemIndex)))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Text))
            .Select(entry => new NameEntryDto(entry.ItemIndex, entry.Text!, entry.Count))
            .ToList();
}
