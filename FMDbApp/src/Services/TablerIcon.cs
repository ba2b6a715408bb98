/*
 * Holds icon glyphs as one-character string constants. Most are written as escapes in the Unicode
 * Private Use Area, U+E000 to U+F8FF, so they show as icons only when drawn with a font that maps
 * those code points. Because they are const, callers in other assemblies have the values compiled
 * in and must be rebuilt after a change. Members are sorted neither by name nor by code point, so
 * search the list before adding an entry that may already exist.
 */
namespace FMDbApp.Services;

public static class TablerIcon
{
    public const string AdjustmentsHorizontal = "\uEC38";
    public const string Copy = "\uEA7A";
    public const string AlertTriangle = "\uEA06";
    public const string ArrowLeft = "\uEA19";
    public const string Beach = "\uEF3D";
    public const string BuildingStadium = "\uF641";
    public const string ChartBar = "\uEA59";
    public const string Seedling = "\uED51";
    public const string School = "\uECF7";
    public const string ArrowsMaximize = "\uEA28";
    public const string ChevronDown = "\uEA5F";
    public const string Contract = "ﻻ";
    public const string Bolt = "\uEA38";
    public const string ChevronLeft = "\uEA60";
    public const string ChevronRight = "\uEA61";
    public const string CircleCheck = "\uEA67";
    public const string Clock = "\uEA70";
    public const string Dice = "\uF08E";
    public const string Filter = "\uEAA5";
    public const string GripVertical = "\uEC01";
    public const string History = "\uEBEA";
    public const string Hourglass = "\uEF93";
    public const string InfoCircle = "\uEAC5";
    public const string PlaneArrival = "\uEB99";
    public const string Pencil = "\uEB04";
    public const string Plus = "\uEB0B";
    public const string Refresh = "\uEB13";
    public const string Search = "ﶪ";
    public const string Sparkles = "\uF6D7";
    public const string Star = "\uEB2E";
    public const string Tool = "\uEB40";
    public const string TrendingUp = "\uEB43";
    public const string Trophy = "\uEB45";
    public const string User = "\uEB4D";
    public const string Wand = "\uEBCB";
    public const string X = "\uEB55";
}
