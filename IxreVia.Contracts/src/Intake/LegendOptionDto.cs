/*
 * Immutable record holding a legend's key, name, position, era and description as strings.
 */
namespace IxreVia.Contracts.Intake;

public sealed record LegendOptionDto(
    string Key,
    string Name,
    string Position,
    string Era,
    string Description);
