/*
 * Immutable record holding one setting's key, its value as a Json string and its UTC update time.
 */
using System;

namespace IxreVia.Contracts.Squad;

public sealed record UserSettingDto(
    string Key,
    string Json,
    DateTime UpdatedUtc);
