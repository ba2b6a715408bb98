using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FMDbApp.Controls;

// ── Attribute row helper ───────────────────────────────────────────────────────

/// <summary>A temporary +2 / −1 style adjustment shown next to an attribute value.</summary>
public sealed record AttributeAdjustment(string Key, int Delta);

/// <summary>
/// An extra row appended to a stat card below the normal attribute rows (e.g. calculated used heights).
/// Set <see cref="GapBefore"/> to true to add a vertical gap before the row.
/// </summary>
public sealed record AttributeExtraRow(
    string Name,
    string Value,
    string? Tooltip = null,
    Color? ValueColor = null,
    bool GapBefore = false);
