using System.Buffers.Binary;
using System.Collections.Generic;

namespace FMDatabase.Save;

/// <summary>
/// One day of a player's training.
/// </summary>
public readonly record struct TrainingRecord(
    int Day,
    ushort ShapeKey,
    int Area,
    int SessionType,
    int Setting,
    bool National,
    bool IsShape,
    int CoachQuality,
    int LearningMedian,
    int WeeksAtTeam);

/// <summary>
/// Per-player training records found at an offset in the save.
/// </summary>
public sealed record TrainingMap(long Offset, IReadOnlyList<(uint Person, IReadOnlyList<TrainingRecord> Records)> Players);
