/*
 * Holds one player's row for a picker popup: each score (PositionScore, RoleScore, EffectiveCa,
 * PeakEffectiveCa) comes with its nullable value, preformatted text and color, and two extra
 * columns add text, color and width.
 */
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Popups;

public sealed record SquadPlayerPickerRow(
    SquadPlannerPlayer Player,
    string Name,
    string Detail,
    double? PositionScore,
    string PositionScoreText,
    Color PositionScoreColor,
    double? RoleScore,
    string RoleScoreText,
    Color RoleScoreColor,
    int? EffectiveCa,
    string EffectiveCaText,
    Color EffectiveCaColor,
    int? PeakEffectiveCa,
    string PeakEffectiveCaText,
    Color PeakEffectiveCaColor,
    bool ShowsExtras,
    string Extra1Text,
    Color Extra1Color,
    string Extra2Text,
    Color Extra2Color,
    double Extra1Width,
    double Extra2Width);
