using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

// One trophy's form, in code. Each form is put together from a few shared parts: a base, a rim,
// a stem and a collar.
//
// Every shape is one of two kinds. An "ink" shape takes its colour from ArtInk. A "solid" shape
// keeps its own colour.
internal static class TrophyArt
{
    /// <summary>
    /// Fixed tones that keep their colour under every theme. Parts that follow the theme use ArtInk
    /// instead.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb("#0D1422");
    private static readonly Color DeepInk = Color.FromArgb("#0C1220");
    private static readonly Color Facet = Color.FromArgb("#212C43");
    private static readonly Color Etch = Color.FromArgb("#5A6884");
    private static readonly Color Engraving = Color.FromArgb("#7C8CAD");
    private static readonly Color Slate = Color.FromArgb("#232E47");
    private static readonly Color SlateEdge = Color.FromArgb("#0F1626");
    private static readonly Color NetDark = Color.FromArgb("#131B2C");
    private static readonly Color Gem = Color.FromArgb("#2FA07A");
    private static readonly Color Highlight = Colors.White;
    /// <summary>
    /// Fmt and the arc text in Coil format with this, so their decimal separator is always "."
    /// whatever culture the app runs under.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    // Solid metal tones for handles and the coil.
    private static readonly Color Silver = Color.FromArgb("#B4C1D7");
    private static readonly Color SilverDeep = Color.FromArgb("#93A1BB");

    /// <summary>The size every form is drawn in, width and height.</summary>
    public const float Width = 120f;
    /// <summary>
    /// Every helper centres on x = 60, half of Width. The lowest forms end near 141: Plinth(127,
    /// 44, 14) under "uel" ends at 127 + 14.
    /// </summary>
    public const float Height = 150f;

    /// <summary>
    /// Built once, when the class is first used. Static initialisers run in the order written.
    /// Build reads Ink, Silver, SilverDeep, Highlight and the other colours above, and Coil reads
    /// Culture, so this line must stay below all of them or those reads see null. Keys compare
    /// ordinally, so "UCL" does not find "ucl".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<ArtShape>> All = Build();

    /// <summary>
    /// False for a null or empty key, so ContainsKey is never handed null.
    /// </summary>
    public static bool Has(string key) => !string.IsNullOrEmpty(key) && All.ContainsKey(key);

    /// <summary>
    /// A null key is checked first because a dictionary lookup throws on one. A null, empty or
    /// unknown key gives an empty list, not an error.
    /// </summary>
    public static IReadOnlyList<ArtShape> Shapes(string key) =>
        key is not null && All.TryGetValue(key, out var shapes) ? shapes : Array.Empty<ArtShape>();

    // -- shared parts ---------------------------------------------------------------------------

    /// <summary>A base that widens toward its foot, standing on a slab a little wider still.</summary>
    private static ArtShape[] Plinth(float y, float w, float h)
    {
        // Centres the flared part on x = 60.
        var x = 60 - w / 2;
        // The slab is 14 wider than the flare's top, 7 each side, which matches the flare's foot.
        // For w = 42 the slab is 56 wide, from 32 to 88.
        var top = w + 14;
        var tx = 60 - top / 2;
        // The slab is 5 tall and its bottom lands at y + h, with the flare stopping on its top.
        // For Plinth(120, 42, 20) the flare runs from 120 to 135 and the slab from 135 to 140.
        var ty = y + h - 5;
        // The flare takes the theme's Plinth ink, while the slab under it keeps the fixed Ink
        // tone.
        return
        [
            Fill($"M{x} {y} L{x + w} {y} L{x + w + 7} {ty} L{x - 7} {ty} Z", ArtInk.Plinth),
            Box(tx, ty, top, 5, TrophyArt.Ink, 2),
        ];
    }

    /// <summary>
    /// Collar and Stem both centre on x = 60. The collar has a radius of 2, while Stem keeps square
    /// corners.
    /// </summary>
    private static ArtShape Collar(float y, float w, float h) => Box(60 - w / 2f, y, w, h, ArtInk.Silver, 2);

    /// <summary>
    /// The second box is a 2.6-tall white strip along the rim's top edge, giving the lit edge. Its
    /// 1.3 radius is half its height, so its ends come out round. Gold rims get a fainter 0.42
    /// against 0.5.
    /// </summary>
    private static ArtShape[] Rim(float y, float w, float h, bool gold = false) =>
    [
        Box(60 - w / 2f, y, w, h, gold ? ArtInk.Gold : ArtInk.SilverDeep, 2.5f),
        Box(60 - w / 2f, y, w, 2.6f, Highlight, 1.3f, gold ? 0.42f : 0.5f),
    ];

    private static ArtShape Stem(float y, float w, float h) => Box(60 - w / 2f, y, w, h, ArtInk.SilverDeep);

    /// <summary>
    /// A 15% black layer. Each list places it right after the body it darkens, tracing that body's
    /// right half from the centre line outward.
    /// </summary>
    private static ArtShape Shade(string path) => Fill(path, Colors.Black, 0.15f);

    // -- the one built from parts ---------------------------------------------------------------

    // The Serie A coil: one wire zig-zagging upward in widening arcs, clipped to a tapering body,
    // under an open mouth.
    private static ArtShape[] Coil()
    {
        var shapes = new List<ArtShape>();
        string path = string.Empty;
        float prev = 0;
        // Nine points, t = 0 to 8, joined by eight arcs.
        for (var t = 0; t <= 8; t++)
        {
            // Climbs 8 a step, from 102 at the bottom to 38 at the top, just above the mouth at
            // 40.
            var y = 102 - t * 8;
            // The half-width grows from 12 to 31.2, so the last turn ends at x = 28.8, about the
            // mouth's 31 radius.
            var r = 12 + t * 2.4f;
            // Even steps sit left of the centre line and odd ones right, so t = 0 starts at 48,
            // 102.
            var x = 60 + (t % 2 == 1 ? r : -r);
            // The first point only moves the pen. Every later one adds an arc from the point
            // before.
            if (t == 0)
            {
                path = Fmt("M", x, y);
                prev = r;
            }
            else
            {
                // Each arc's x-radius is the mean of the two half-widths it joins, and its
                // y-radius stays 7, with rotation, large-arc and sweep all 0. For t = 1 the radius
                // is (14.4 + 12) / 2 = 13.2, and the arc ends at 74.4, 94.0.
                path += $" A {((r + prev) / 2).ToString("0.0", Culture)} 7 0 0 0 {x.ToString("0.0", Culture)} {y.ToString("0.0", Culture)}";
                prev = r;
            }
        }
        shapes.Add(Fill("M29 40 L91 40 L73 104 L47 104 Z", ArtInk.SilverDeep));
        // The wire is clipped to the same tapering outline as the fill before it, so the turns
        // that swing out to a half-width of 31.2 are cut off at the body's sides. It follows that
        // fill in the list.
        shapes.Add(Stroke(path, Silver, 8, true, 1, "M29 40 L91 40 L73 104 L47 104 Z"));
        // The mouth sits on the body's top edge at y = 40. Its 31 half-width matches the 62-wide
        // top, which runs from 29 to 91.
        shapes.Add(Ellipse(60, 40, 31, 8.5f, DeepInk));
        shapes.Add(EllipseStroke(60, 40, 31, 8.5f, Silver, 7));
        return [.. shapes];
    }

    // -- building -------------------------------------------------------------------------------

    private static Dictionary<string, IReadOnlyList<ArtShape>> Build() => new(StringComparer.Ordinal)
    {
        // Champions League: a deep bowl with big handles, a rim lit along its top edge, and a collar
        // under the stem.
        ["ucl"] =
        [
            Stroke("M34 32 C8 34 2 78 26 96", SilverDeep, 8, opacity: 1),
            Stroke("M86 32 C112 34 118 78 94 96", SilverDeep, 8, opacity: 1),
            Fill("M36 33 C36 84 44 101 60 107 C76 101 84 84 84 33 Z", ArtInk.Silver),
            Shade("M60 107 C76 101 84 84 84 33 L74 33 C74 80 68 97 60 103 Z"),
            .. Rim(21, 60, 11),
            Stem(107, 14, 8),
            Collar(114, 32, 7),
            .. Plinth(120, 42, 20),
        ],

        // Copa Libertadores: a domed lid with a knob, small handles, and a bowl on a banded block.
        ["libertadores"] =
        [
            Ellipse(60, 11, 5, 5, ArtInk.Silver),
            Box(58, 15, 4, 5, ArtInk.SilverDeep),
            Fill("M40 31 C40 20 50 17 60 17 C70 17 80 20 80 31 Z", ArtInk.Silver),
            .. Rim(30, 44, 6),
            Stroke("M45 40 C30 43 30 63 43 67", SilverDeep, 4.5f, opacity: 1),
            Stroke("M75 40 C90 43 90 63 77 67", SilverDeep, 4.5f, opacity: 1),
            Fill("M44 36 C44 63 48 77 60 81 C72 77 76 63 76 36 Z", ArtInk.Silver),
            Shade("M60 81 C72 77 76 63 76 36 L69 36 C69 61 66 74 60 78 Z"),
            Stem(81, 10, 6),
            Box(42, 87, 36, 31, ArtInk.PlinthLight),
            Box(42, 93, 36, 6, ArtInk.Silver),
            .. Plinth(118, 48, 20),
        ],

        // CONCACAF: a tall tapering cup between two curved side wings.
        ["concacaf"] =
        [
            Fill("M45 38 C25 47 22 76 34 92 L45 83 C36 70 38 54 50 47 Z", ArtInk.SilverDeep),
            Fill("M75 38 C95 47 98 76 86 92 L75 83 C84 70 82 54 70 47 Z", ArtInk.SilverDeep),
            Fill("M42 31 C42 60 46 86 50 105 L70 105 C74 86 78 60 78 31 Z", ArtInk.Silver),
            Shade("M60 31 C60 60 60 86 60 105 L70 105 C74 86 78 60 78 31 Z"),
            .. Rim(22, 42, 9),
            Stem(105, 14, 8),
            .. Plinth(113, 40, 22),
        ],

        // CAF: a slim column under a ball set with a faceted stone, handles at its sides.
        ["caf"] =
        [
            Ellipse(60, 22, 14, 14, ArtInk.Silver),
            Fill("M60 13 L67.5 18.5 L64.6 27.4 L55.4 27.4 L52.5 18.5 Z", Facet),
            // The seams running out from the stone's corners.
            Stroke("M60 13 V8", Facet, 1.6f, roundCap: false),
            Stroke("M67.5 18.5 L72.6 15", Facet, 1.6f, roundCap: false),
            Stroke("M52.5 18.5 L47.4 15", Facet, 1.6f, roundCap: false),
            Stroke("M64.6 27.4 L67 33", Facet, 1.6f, roundCap: false),
            Stroke("M55.4 27.4 L53 33", Facet, 1.6f, roundCap: false),
            Stroke("M50 47 C32 51 30 76 48 84", SilverDeep, 5, opacity: 1),
            Stroke("M70 47 C88 51 90 76 72 84", SilverDeep, 5, opacity: 1),
            Fill("M50 36 h20 v60 h-20 z", ArtInk.Silver),
            Shade("M60 36 h10 v60 h-10 z"),
            Collar(96, 32, 7),
            .. Plinth(103, 44, 26),
        ],

        // AFC: a wide bowl with low handles and a star engraved in a ring on its face.
        ["afc"] =
        [
            Fill("M28 46 C10 56 12 82 30 90 L37 80 C25 74 25 58 35 54 Z", ArtInk.SilverDeep),
            Fill("M92 46 C110 56 108 82 90 90 L83 80 C95 74 95 58 85 54 Z", ArtInk.SilverDeep),
            Fill("M26 35 C30 80 44 100 60 106 C76 100 90 80 94 35 Z", ArtInk.Silver),
            Shade("M60 106 C76 100 90 80 94 35 L83 35 C79 76 70 94 60 100 Z"),
            EllipseStroke(60, 58, 14, 14, Etch, 1.8f, 0.8f),
            // The star, five-pointed.
            Fill("M60 49 L62.6 56.4 L70.4 56.4 L64.1 61 L66.5 68.4 L60 63.8 L53.5 68.4 L55.9 61 L49.6 56.4 L57.4 56.4 Z", Etch, 0.8f),
            .. Rim(24, 78, 10),
            Stem(106, 16, 8),
            .. Plinth(114, 42, 22),
        ],

        // Premier League: a cup beneath a crown -- three points with a ball on each -- over a pedestal.
        ["epl"] =
        [
            Fill("M44 27 L44 13 L52 20 L60 9 L68 20 L76 13 L76 27 Z", ArtInk.Gold),
            Ellipse(44, 12, 3, 3, ArtInk.Gold),
            Ellipse(60, 7.5f, 3, 3, ArtInk.Gold),
            Ellipse(76, 12, 3, 3, ArtInk.Gold),
            .. Rim(27, 36, 6, gold: true),
            // The bowl, and low handles swinging out past it.
            Fill("M40 33 C40 41 48 44 60 44 C72 44 80 41 80 33 Z", ArtInk.Silver),
            Stroke("M37 56 C19 58 19 80 35 84", SilverDeep, 7, opacity: 1),
            Stroke("M83 56 C101 58 101 80 85 84", SilverDeep, 7, opacity: 1),
            Fill("M38 51 C38 82 46 97 60 103 C74 97 82 82 82 51 Z", ArtInk.Silver),
            Shade("M60 103 C74 97 82 82 82 51 L72 51 C72 79 67 93 60 99 Z"),
            .. Rim(43, 52, 9),
            Stem(103, 14, 8),
            Collar(111, 30, 6),
            .. Plinth(117, 44, 22),
        ],

        // FA Cup: a lidded cup with a pointed finial and handles, on a footed block base.
        ["facup"] =
        [
            Fill("M60 5 L64.5 14 h-9 Z", ArtInk.Silver),
            Ellipse(60, 17, 4, 4, ArtInk.Silver),
            Fill("M38 30 C38 22 48 19 60 19 C72 19 82 22 82 30 Z", ArtInk.Silver),
            .. Rim(29, 52, 8),
            Stroke("M39 43 C25 45 25 63 38 67", SilverDeep, 5, opacity: 1),
            Stroke("M81 43 C95 45 95 63 82 67", SilverDeep, 5, opacity: 1),
            Fill("M38 37 C38 63 46 77 60 81 C74 77 82 63 82 37 Z", ArtInk.Silver),
            Shade("M60 81 C74 77 82 63 82 37 L72 37 C72 60 67 72 60 76 Z"),
            Stem(81, 10, 8),
            Fill("M44 89 C44 97 48 100 60 100 C72 100 76 97 76 89 Z", ArtInk.Silver),
            Box(42, 100, 36, 17, ArtInk.PlinthLight),
            .. Plinth(117, 46, 22),
        ],

        // LaLiga: a slim cup on a narrow neck, handles drawn behind the body, on a banded block.
        ["laliga"] =
        [
            .. Rim(21, 30, 7),
            Fill("M50 28 h20 v9 h-20 z", ArtInk.Silver),
            Stroke("M49 35 C33 41 33 63 46 69", SilverDeep, 3.5f, opacity: 1),
            Stroke("M71 35 C87 41 87 63 74 69", SilverDeep, 3.5f, opacity: 1),
            Fill("M46 37 C40 61 44 83 60 91 C76 83 80 61 74 37 Z", ArtInk.Silver),
            Shade("M60 91 C76 83 80 61 74 37 L66 37 C71 60 68 79 60 86 Z"),
            Stem(91, 10, 7),
            Box(44, 98, 32, 20, ArtInk.PlinthLight),
            Box(44, 104, 32, 4, ArtInk.Silver),
            .. Plinth(118, 46, 22),
        ],

        // Copa del Rey: a wide bowl with swept handles and an engraved line across its face, on a block.
        ["copadelrey"] =
        [
            Stroke("M25 40 C6 46 4 70 22 78", SilverDeep, 7, opacity: 1),
            Stroke("M95 40 C114 46 116 70 98 78", SilverDeep, 7, opacity: 1),
            Fill("M24 36 C28 67 44 85 60 91 C76 85 92 67 96 36 Z", ArtInk.Silver),
            Shade("M60 91 C76 85 92 67 96 36 L84 36 C80 63 69 80 60 85 Z"),
            Stroke("M28 48 C32 66 44 78 60 83 C76 78 88 66 92 48", Etch, 1.4f, roundCap: false, opacity: 0.6f),
            .. Rim(26, 80, 10),
            Stem(91, 14, 8),
            Box(42, 99, 36, 15, ArtInk.PlinthLight),
            .. Plinth(114, 48, 24),
        ],

        // Serie A: the coil on a collar and base.
        ["seriea"] =
        [
            .. Coil(),
            Collar(102, 26, 7),
            .. Plinth(109, 42, 28),
        ],

        // Coppa Italia: a tapering cup between two angled side fins.
        ["coppaitalia"] =
        [
            Fill("M46 36 L32 19 L36 63 L48 58 Z", ArtInk.SilverDeep),
            Fill("M74 36 L88 19 L84 63 L72 58 Z", ArtInk.SilverDeep),
            Fill("M44 31 L76 31 L69 99 L51 99 Z", ArtInk.Silver),
            Shade("M60 31 L76 31 L69 99 L60 99 Z"),
            .. Rim(22, 36, 9),
            Stem(99, 16, 8),
            .. Plinth(107, 42, 26),
        ],

        // Bundesliga: a round plate under a gold star, its slate face ringed and engraved with lines.
        ["bundesliga"] =
        [
            Fill("M60 5 L63.4 14.6 L73.6 14.6 L65.4 20.8 L68.4 30.6 L60 24.6 L51.6 30.6 L54.6 20.8 L46.4 14.6 L56.6 14.6 Z", ArtInk.Gold),
            Box(53, 25, 14, 10, ArtInk.Silver, 3),
            Ellipse(60, 86, 46, 53, ArtInk.Silver),
            Ellipse(60, 86, 34, 40, Slate),
            EllipseStroke(60, 86, 34, 40, SlateEdge, 2.5f),
            EllipseStroke(60, 86, 29, 34, Etch, 1.4f, 0.8f),
            Box(42, 62, 36, 3.5f, Engraving, 1.75f),
            Box(38, 73, 44, 3.5f, Engraving, 1.75f),
            Box(36, 84, 48, 3.5f, Engraving, 1.75f),
            Box(38, 95, 44, 3.5f, Engraving, 1.75f),
            Box(44, 106, 32, 3.5f, Engraving, 1.75f),
        ],

        // DFB-Pokal: a broad gold bowl on a gold foot, a row of green stones along its rim.
        ["dfbpokal"] =
        [
            .. Rim(24, 66, 11, gold: true),
            Ellipse(36, 29.5f, 2.8f, 2.8f, Gem),
            Ellipse(48, 29.5f, 2.8f, 2.8f, Gem),
            Ellipse(60, 29.5f, 2.8f, 2.8f, Gem),
            Ellipse(72, 29.5f, 2.8f, 2.8f, Gem),
            Ellipse(84, 29.5f, 2.8f, 2.8f, Gem),
            Fill("M32 35 C32 75 42 95 60 101 C78 95 88 75 88 35 Z", ArtInk.Gold),
            Shade("M60 101 C78 95 88 75 88 35 L76 35 C76 72 69 90 60 96 Z"),
            Box(53, 101, 14, 8, ArtInk.Gold),
            Fill("M40 109 C40 121 46 125 60 125 C74 125 80 121 80 109 Z", ArtInk.Gold),
            .. Plinth(125, 46, 16),
        ],

        // Ligue 1: a hexagon with a dark netted window and a gold disc at its centre, on a stem.
        ["ligue1"] =
        [
            Fill("M60 13 L97 35 L97 80 L60 102 L23 80 L23 35 Z", ArtInk.Silver),
            Fill("M60 30 L82 43 L82 72 L60 85 L38 72 L38 43 Z", NetDark),
            Stroke("M49 35 V80", Etch, 1.0f, roundCap: false, opacity: 0.8f),
            Stroke("M60 30 V85", Etch, 1.0f, roundCap: false, opacity: 0.8f),
            Stroke("M71 35 V80", Etch, 1.0f, roundCap: false, opacity: 0.8f),
            Stroke("M39 48 H81", Etch, 1.0f, roundCap: false, opacity: 0.8f),
            Stroke("M38 58 H82", Etch, 1.0f, roundCap: false, opacity: 0.8f),
            Stroke("M39 68 H81", Etch, 1.0f, roundCap: false, opacity: 0.8f),
            Ellipse(60, 58, 9, 9, ArtInk.Gold),
            Stem(102, 12, 12),
            .. Plinth(114, 44, 24),
        ],

        // Coupe de France: a bowl with handles curling up above the rim, three engraved lines down its face.
        ["coupedefrance"] =
        [
            Stroke("M34 45 C13 43 12 17 34 19", SilverDeep, 5, opacity: 1),
            Stroke("M86 45 C107 43 108 17 86 19", SilverDeep, 5, opacity: 1),
            Fill("M32 39 C32 75 44 93 60 99 C76 93 88 75 88 39 Z", ArtInk.Silver),
            Shade("M60 99 C76 93 88 75 88 39 L77 39 C77 72 69 88 60 94 Z"),
            Stroke("M46 41 C46 70 50 85 57 93", Etch, 1.5f, roundCap: false, opacity: 0.55f),
            Stroke("M60 41 V96", Etch, 1.5f, roundCap: false, opacity: 0.55f),
            Stroke("M74 41 C74 70 70 85 63 93", Etch, 1.5f, roundCap: false, opacity: 0.55f),
            .. Rim(30, 64, 10),
            Stem(99, 14, 8),
            Fill("M42 107 C42 117 48 121 60 121 C72 121 78 117 78 107 Z", ArtInk.Silver),
            .. Plinth(121, 46, 18),
        ],

        // Primeira Liga: a wide shallow bowl on a ringed stem and a broad foot.
        ["primeiraliga"] =
        [
            Fill("M22 37 L98 37 C94 63 80 77 60 81 C40 77 26 63 22 37 Z", ArtInk.Silver),
            Shade("M60 81 C80 77 94 63 98 37 L84 37 C81 58 72 71 60 75 Z"),
            .. Rim(28, 80, 9),
            Box(55, 81, 10, 26, ArtInk.SilverDeep),
            Ellipse(60, 93, 9, 4.5f, ArtInk.Silver),
            Ellipse(60, 108, 27, 7, ArtInk.Silver),
            .. Plinth(108, 46, 26),
        ],

        // Taça de Portugal: a cup with a pointed lid and handles, on a footed block base.
        ["tacadeportugal"] =
        [
            Ellipse(60, 8, 3.5f, 3.5f, ArtInk.Silver),
            Fill("M42 32 L60 11 L78 32 Z", ArtInk.Silver),
            Shade("M60 11 L78 32 L60 32 Z"),
            .. Rim(31, 44, 8),
            Stroke("M43 45 C29 47 29 67 41 71", SilverDeep, 4.5f, opacity: 1),
            Stroke("M77 45 C91 47 91 67 79 71", SilverDeep, 4.5f, opacity: 1),
            Fill("M42 39 C42 67 48 81 60 85 C72 81 78 67 78 39 Z", ArtInk.Silver),
            Shade("M60 85 C72 81 78 67 78 39 L69 39 C69 64 66 77 60 81 Z"),
            Stem(85, 10, 7),
            Fill("M44 92 C44 102 48 106 60 106 C72 106 76 102 76 92 Z", ArtInk.Silver),
            Box(44, 106, 32, 12, ArtInk.PlinthLight),
            .. Plinth(118, 46, 22),
        ],

        // UEFA Europa League: a broad bowl with three engraved lines, on a ringed stem and a footed base.
        ["uel"] =
        [
            Fill("M28 31 C28 67 42 85 60 89 C78 85 92 67 92 31 Z", ArtInk.Silver),
            Shade("M60 89 C78 85 92 67 92 31 L81 31 C81 64 71 81 60 85 Z"),
            Stroke("M43 33 C43 63 49 79 57 86", Etch, 1.6f, roundCap: false, opacity: 0.55f),
            Stroke("M60 33 V88", Etch, 1.6f, roundCap: false, opacity: 0.55f),
            Stroke("M77 33 C77 63 71 79 63 86", Etch, 1.6f, roundCap: false, opacity: 0.55f),
            .. Rim(21, 72, 10),
            Box(55, 89, 10, 22, ArtInk.SilverDeep),
            Ellipse(60, 100, 10, 5, ArtInk.Silver),
            Fill("M40 111 C40 123 46 127 60 127 C74 127 80 123 80 111 Z", ArtInk.Silver),
            .. Plinth(127, 44, 14),
        ],
    };

    // -- primitives -----------------------------------------------------------------------------

    private static string Fmt(string command, float x, float y) =>
        command + x.ToString("0.0", Culture) + " " + y.ToString("0.0", Culture);

    /// <summary>
    /// The colour argument's type picks the kind of shape. An ArtInk gives an ink shape, and a
    /// Color gives a solid one. The ink overloads take no opacity.
    /// </summary>
    private static ArtShape Fill(string path, ArtInk ink) =>
        new() { Path = path, Ink = ink };

    private static ArtShape Fill(string path, Color solid, float opacity = 1f) =>
        new() { Path = path, Solid = solid, Opacity = opacity };

    /// <summary>
    /// A stroke always carries a solid colour. When clip is given, it is a path the stroke is cut
    /// to, as in Coil.
    /// </summary>
    private static ArtShape Stroke(string path, Color colour, float width, bool roundCap = true, float opacity = 1f, string clip = null) =>
        new() { Path = path, Solid = colour, StrokeWidth = width, RoundCap = roundCap, Opacity = opacity, Clip = clip };

    private static ArtShape Box(float x, float y, float w, float h, ArtInk ink, float radius = 0f) =>
        new() { Box = new RectF(x, y, w, h), Radius = radius, Ink = ink };

    private static ArtShape Box(float x, float y, float w, float h, Color solid, float radius = 0f, float opacity = 1f) =>
        new() { Box = new RectF(x, y, w, h), Radius = radius, Solid = solid, Opacity = opacity };

    /// <summary>
    /// Radii are half-widths, so Ellipse(60, 86, 46, 53) spans x from 14 to 106 and y from 33 to
    /// 139.
    /// </summary>
    private static ArtShape Ellipse(float cx, float cy, float rx, float ry, ArtInk ink) =>
        new() { Centre = new PointF(cx, cy), Radii = new SizeF(rx, ry), Ink = ink };

    private static ArtShape Ellipse(float cx, float cy, float rx, float ry, Color solid) =>
        new() { Centre = new PointF(cx, cy), Radii = new SizeF(rx, ry), Solid = solid };

    private static ArtShape EllipseStroke(float cx, float cy, float rx, float ry, Color colour, float width, float opacity = 1f) =>
        new() { Centre = new PointF(cx, cy), Radii = new SizeF(rx, ry), Solid = colour, StrokeWidth = width, Opacity = opacity };
}
