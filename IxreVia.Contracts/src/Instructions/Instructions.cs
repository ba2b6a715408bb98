/*
 * Declares immutable record types for career-scoped instructions: a stored instruction with its
 * status, JSON payload and nullable delivery and completion times, its acknowledgement, and
 * shortlist-change and sync requests naming a save.
 */
using System.Text.Json;
using IxreVia.Contracts.Shortlists;

namespace IxreVia.Contracts.Instructions;

public sealed record InstructionDto(
    Guid Id, Guid CareerId,
    InstructionKind Kind, InstructionStatus Status,
    string Summary, string PayloadJson,
    DateTime CreatedUtc,
    DateTime? DeliveredUtc,
    DateTime? CompletedUtc,
    string? ResultMessage,
    string? BackupPath);

public sealed record InstructionAck(
    InstructionStatus Status,
    string Message,
    string? BackupPath,
    SaveShortlistSnapshotDto? Shortlists = null);

/// <summary>
/// Only Kind and Name are required; Uid, NewName and Uids default to null and can be omitted.
/// </summary>
public sealed record ShortlistChangeDto(
    ShortlistChangeKind Kind,
    string Name,
    long? Uid = null,
    string? NewName = null,
    IReadOnlyList<long>? Uids = null);

public sealed record ShortlistInstruction(
    uint CareerId,
    string SaveName,
    IReadOnlyList<ShortlistChangeDto> Changes,
    DateTime? SaveStampUtc = null);

public sealed record SyncInstruction(
    uint CareerId,
    string SaveName);
