/*
 * Immutable record for one fixture rule: its position, its name and optional highest and lowest
 * levels.
 */
namespace FMDatabase.EllaDex;

public sealed record FixtureRuleEntry(int Index, string Name, int? HighestLevel, int? LowestLevel);
