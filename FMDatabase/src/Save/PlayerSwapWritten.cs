/*
 * Pairs an output path with its swap plan and a list of check strings.
 */
using System.Collections.Generic;

namespace FMDatabase.Save;

public sealed record PlayerSwapWritten(string OutputPath, PlayerSwapPlan Plan, IReadOnlyList<string> Checks);
