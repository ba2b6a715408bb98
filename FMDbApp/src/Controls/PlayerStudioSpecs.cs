/*
 * Maps each player attribute to a readable name, a short key and a group, all drawn from one table
 * of definitions. Three views are built from that table when the type initializes: a flat list for
 * pickers, the same list split by group for sectioned display, and a lookup from key to getter.
 * Callers then read a number by key through Value, passing either a found player or its attributes
 * directly. Static fields initialize in textual order, so the table must stay above the fields
 * built from it, or they would read a null array.
 */
using System.Collections.Generic;
using System.Linq;
using FMReader.Models;

namespace FMDbApp.Controls
{
    // One attribute a user can choose: its readable name, a short key, and its group.
    public sealed record AttributeKeyOption(string FriendlyName, string Key, string Group);

    // The attributes that group together beneath one heading, in the order they appear:
    // Technical, Set pieces, Mental, Physical, and finally Goalkeeping.
    public sealed record AttributeKeyGroup(
        string Name,
        IReadOnlyList<AttributeKeyOption> Attributes);

    /// <summary>
    /// After initialization nothing here changes, and every member reads the same fixed table.
    /// </summary>
    public static class AttributeKeys
    {
        /// <summary>
        /// These strings equal the group names written literally in the table, and Groups takes its
        /// headings from those literals, so changing a constant without changing the table leaves
        /// it matching no heading.
        /// </summary>
        public const string Technical = "Technical";
        public const string SetPieces = "Set pieces";
        public const string Mental = "Mental";
        public const string Physical = "Physical";
        public const string Goalkeeping = "Goalkeeping";

        // One entry per attribute: its group, readable name, key and getter.
        private static readonly (string Group, string Name, string Key, System.Func<PlayerAttributes, int> Get)[] Definitions =
        {
            ("Technical", "Crossing", "cro", a => a.Technical?.Crossing ?? 0),
            ("Technical", "Dribbling", "dri", a => a.Technical?.Dribbling ?? 0),
            ("Technical", "Finishing", "fin", a => a.Technical?.Finishing ?? 0),
            ("Technical", "First touch", "fir", a => a.Technical?.FirstTouch ?? 0),
            ("Technical", "Heading", "hea", a => a.Technical?.Heading ?? 0),
            ("Technical", "Long shots", "lon", a => a.Technical?.LongShots ?? 0),
            ("Technical", "Marking", "mar", a => a.Technical?.Marking ?? 0),
            ("Technical", "Passing", "pas", a => a.Technical?.Passing ?? 0),
            ("Technical", "Tackling", "tck", a => a.Technical?.Tackling ?? 0),
            ("Technical", "Technique", "tec", a => a.Technical?.Technique ?? 0),

            ("Set pieces", "Corners", "cor", a => a.SetPieces?.Corners ?? 0),
            ("Set pieces", "Free kicks", "fre", a => a.SetPieces?.FreeKickTaking ?? 0),
            ("Set pieces", "Long throws", "ltr", a => a.SetPieces?.LongThrows ?? 0),
            ("Set pieces", "Penalty taking", "pen", a => a.SetPieces?.PenaltyTaking ?? 0),

            ("Mental", "Aggression", "agg", a => a.Mental.Aggression),
            ("Mental", "Anticipation", "ant", a => a.Mental.Anticipation),
            ("Mental", "Bravery", "bra", a => a.Mental.Bravery),
            ("Mental", "Composure", "cmp", a => a.Mental.Composure),
            ("Mental", "Concentration", "cnc", a => a.Mental.Concentration),
            ("Mental", "Decisions", "dec", a => a.Mental.Decisions),
            ("Mental", "Determination", "det", a => a.Mental.Determination),
            ("Mental", "Flair", "fla", a => a.Mental.Flair),
            ("Mental", "Leadership", "ldr", a => a.Mental.Leadership),
            ("Mental", "Off the ball", "otb", a => a.Mental.OffTheBall),
            ("Mental", "Positioning", "pos", a => a.Mental.Positioning),
            ("Mental", "Teamwork", "tea", a => a.Mental.Teamwork),
            ("Mental", "Vision", "vis", a => a.Mental.Vision),
            ("Mental", "Work rate", "wor", a => a.Mental.WorkRate),

            ("Physical", "Acceleration", "acc", a => a.Physical.Acceleration),
            ("Physical", "Agility", "agi", a => a.Physical.Agility),
            ("Physical", "Balance", "bal", a => a.Physical.Balance),
            ("Physical", "Jumping reach", "jum", a => a.Physical.JumpingReach),
            ("Physical", "Natural fitness", "nat", a => a.Physical.NaturalFitness),
            ("Physical", "Pace", "pac", a => a.Physical.Pace),
            ("Physical", "Stamina", "sta", a => a.Physical.Stamina),
            ("Physical", "Strength", "str", a => a.Physical.Strength),

            ("Goalkeeping", "Aerial reach", "aer", a => a.Goalkeeping?.AerialReach ?? 0),
            ("Goalkeeping", "Command of area", "cmd", a => a.Goalkeeping?.CommandOfArea ?? 0),
            ("Goalkeeping", "Communication", "com", a => a.Goalkeeping?.Communication ?? 0),
            ("Goalkeeping", "Eccentricity", "ecc", a => a.Goalkeeping?.Eccentricity ?? 0),
            ("Goalkeeping", "Handling", "han", a => a.Goalkeeping?.Handling ?? 0),
            ("Goalkeeping", "Kicking", "kic", a => a.Goalkeeping?.Kicking ?? 0),
            ("Goalkeeping", "One on ones", "1v1", a => a.Goalkeeping?.OneOnOnes ?? 0),
            ("Goalkeeping", "Punching (tendency)", "pun", a => a.Goalkeeping?.PunchingTendency ?? 0),
            ("Goalkeeping", "Reflexes", "ref", a => a.Goalkeeping?.Reflexes ?? 0),
            ("Goalkeeping", "Rushing out (tendency)", "tro", a => a.Goalkeeping?.RushingOutTendency ?? 0),
            ("Goalkeeping", "Throwing", "thr", a => a.Goalkeeping?.Throwing ?? 0),
        };

        /// <summary>
        /// Entries keep the table's order, so pickers list attributes group by group in the order
        /// written.
        /// </summary>
        public static IReadOnlyList<AttributeKeyOption> All { get; } = Definitions
            .Select(d => new AttributeKeyOption(d.Name, d.Key, d.Group))
            .ToList();

        /// <summary>
        /// GroupBy keeps groups in order of first appearance and entries in table order, which
        /// yields Technical, Set pieces, Mental, Physical, then Goalkeeping.
        /// </summary>
        public static IReadOnlyList<AttributeKeyGroup> Groups { get; } = All
            .GroupBy(a => a.Group)
            .Select(g => new AttributeKeyGroup(g.Key, g.ToList()))
            .ToList();

        /// <summary>
        /// Keys are compared case-sensitively, so "cro" finds Crossing but "CRO" does not.
        /// ToDictionary throws on a repeated key, so adding an entry whose key is already used
        /// would make the whole class fail to initialize.
        /// </summary>
        private static readonly Dictionary<string, System.Func<PlayerAttributes, int>> ByKey =
            Definitions.ToDictionary(d => d.Key, d => d.Get, System.StringComparer.Ordinal);

        /// <summary>
        /// Reads the player's Attributes and hands them to the overload below.
        /// </summary>
        public static int Value(FoundPlayer player, string key) =>
            Value(player.Attributes, key);

        /// <summary>
        /// An unknown key yields 0. A key in an optional section also yields 0 when that section is
        /// absent: "fin" gives 0 with no Technical section, or 15 when Finishing is 15. The Mental
        /// and Physical getters read their sections without a null check. A null key makes the
        /// dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static int Value(PlayerAttributes attributes, string key) =>
            ByKey.TryGetValue(key, out var get) ? get(attributes) : 0;
    }
}
