using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using FMPlayerDb;

namespace IxreVia.Application.Players;

/// <summary>One player's row at his own projected attributes, when the query supports them.</summary>
public static class ProjectedRowReader
{
    /// <summary>
    /// Null when projection is unsupported or no row matches the id. At most one row is read.
    /// </summary>
    public static PlayerRow? Read(PlayerQuery query, long uniqueId) =>
        query.SupportsProjectedAttributes
            ? query.Query(new PlayerFilter { UniqueIds = [uniqueId], UseProjectedAttributes = true }, [], 0, 1).Rows.FirstOrDefault()
            : null;
}
