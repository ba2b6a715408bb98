namespace FMScoring;

/// <summary>
/// Squad-fit lookup tables: the personality pair categories and the
/// hierarchy adjustment per category.
/// </summary>
internal static class SquadFitTables
{
    // Lower-triangular table indexed by personality type (1-based): row is the
    // larger type, column the smaller. Each character is a category 1-5.
    private static readonly string[] PairRows =
    [
        "1",
        "21",
        "541",
        "3341",
        "22541",
        "214321",
        "5524551",
        "44335421",
        "323421441",
        "2333324411",
        "44234422551",
        "333323333341",
        "2343133333211",
        "53245333333551",
        "244324234323321",
        "4534442354244331",
        "45244512541443211",
        "234423443342144441",
        "3343233433332333321",
        "53245333232542324541",
        "442444333324422235421",
        "2154224422533444533441",
        "22432244234333244334421",
        "443444234424433244432541",
        "3534452354244242243424421",
        "23342344334224444234423551",
        "343443442252245452255335511",
        "2343334433432434422443254121",
        "12332254244234434124422432231",
        "444334223323233423332423433331",
        "4444342244233334333324334333311",
        "33243343244334444333322452232321",
        "213422532242333543334114422224321",
        "3243324322433334433342244223244221",
        "22432243334333344224423433323443221",
        "324332432243334443324235523344433231",
        "3343334333433334422553342232233323241",
        "33432343334335444333433432333223332431",
        "224432443343244443334234433333332222331",
        "2354234433422444422343343323323333332221",
    ];

    /// <summary>
    /// Personality category (1-5) of an unordered personality pair —
    /// commutative by symmetric-table lookup.
    /// </summary>
    public static int PairCategory(PersonalityType a, PersonalityType b) =>
        PairRows[Math.Max((int)a, (int)b) - 1][Math.Min((int)a, (int)b) - 1] - '0';

    /// <summary>
    /// Hierarchy adjustment for a pair category: positive for categories 1
    /// and 2, negative for 4 and 5, null for all other categories.
    /// </summary>
    public static int? BehindInHierarchy(int category) => category switch
    {
        1 => 50,
        2 => 25,
        4 => -25,
        5 => -50,
        _ => null,
    };
}
