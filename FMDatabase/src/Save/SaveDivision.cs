namespace FMDatabase.Save
{
    /// <summary>A competition read from a save: its id, its clubs and its member count.</summary>
    public sealed record SaveDivision(uint CompetitionId, IReadOnlyList<uint> Clubs, int Members = 0);
}
