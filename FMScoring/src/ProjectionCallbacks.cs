/*
 * Two sealed positional records carry stage progress counts and a final summary with elapsed time.
 */
namespace FMScoring;
using System;

public sealed record ProjectionProgress (string Stage, long Done, long Total);

public sealed record ProjectionResult (string DatabasePath, long PlayersProjected, long PeopleSkipped, TimeSpan Elapsed);
