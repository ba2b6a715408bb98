namespace FMTools.Graphics;

/// <summary>
/// Where a player's portrait came from.
/// </summary>
public enum PlayerPortraitSource
{
    /// <summary>A picture the user chose.</summary>
    CustomImage,

    /// <summary>
    /// An image folder indexed by player unique id.
    /// </summary>
    UserGraphicsFolder,

    /// <summary>
    /// The game's own licensed data.
    /// </summary>
    LicensedGameData,
}

/// <summary>
/// Something that can produce a portrait for a player, or decline to.
/// </summary>
public interface IPlayerPortraitSource
{
    /// <summary>
    /// Names where a portrait came from. A null from TryRead makes the resolver ask the next
    /// source, so null means "none here".
    /// </summary>
    PlayerPortraitSource Kind { get; }

    /// <summary>
    /// Returns the player's portrait, or null when this source has none.
    /// </summary>
    PlayerPortrait? TryRead(string uniqueId);
}
