/*
 * Pairs a long identifier with raw image bytes as one batch entry.
 */
namespace IxreVia.Contracts.Faces;

/// <summary>
/// Record equality compares Image by array reference, not by its bytes.
/// </summary>
public sealed record LocalFaceBatchItem(
    long Uid,
    byte[] Image);
