namespace FMPlugin.Contracts;

/// <summary>
/// Names and property ids of the lean data channels: the player search and the three team lists.
/// </summary>
public static class FmLeanChannels
{
    public const string PlayerSearchChannel = "HumanPersonSearch";
    public const string PlayerListPropertyName = "PersonList";
    /// <summary>
    /// Paired with PersonList; change both sides together.
    /// </summary>
    public const uint PlayerSearchListPropertyId = 1886547059u;

    public const string MainTeamChannel = "MainTeam";
    public const string HighestLevelYouthTeamChannel = "HighestLevelYouthTeam";
    public const string SecondHighestLevelYouthTeamChannel = "SecondHighestLevelYouthTeam";
    public const string TeamPlayersPropertyName = "Players";
    /// <summary>
    /// One id shared by all three team channels.
    /// </summary>
    public const uint TeamPlayersPropertyId = 926359584u;
}
