namespace FMTools.Graphics;

/// <summary>
/// A player's portrait, resolved from one of several sources.
/// </summary>
public sealed record PlayerPortrait(byte[] Png, PlayerPortraitSource Source, string Origin);
