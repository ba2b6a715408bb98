/*
 * Immutable record holding a string key with two optional int bounds; either may be null.
 */
namespace IxreVia.ViewModels.Players;

public sealed record PlayerSearchRowSnapshot(
    string Key,
    int? Min,
    int? Max);
