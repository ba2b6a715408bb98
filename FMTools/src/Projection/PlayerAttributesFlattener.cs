/*
 * Converts a player's attributes between the grouped form, with separate technical, mental,
 * physical, goalkeeping, set-piece and hidden packs, and a single dictionary keyed by
 * AttributeType. Flatten reads every pack that is present into that dictionary. ApplyProjected
 * takes a dictionary of new values and builds a fresh grouped object from it, using the source's
 * value for any key the dictionary lacks. The intended round trip is Flatten, then adjust the
 * dictionary values, then ApplyProjected with the original object as the source. Optional packs
 * that are null stay null in both directions.
 */
using FMTools.Models.Attributes;
using FMReader.Models;

namespace FMTools.Projection;

/// <summary>
/// Flattens the packed <see cref="PlayerAttributes"/> into the flat
/// dictionary the projection pipeline works with, and applies a
/// projected dictionary back onto a packed player.
/// </summary>
public static class PlayerAttributesFlattener
{
    /// <summary>
    /// Only packs that are present add keys, so callers should check for a key before reading it,
    /// except for the mental and physical keys, which are always written.
    /// </summary>
    public static Dictionary<AttributeType, int> Flatten(PlayerAttributes attributes)
    {
        // Every key in one pack has its own name, except FirstTouch and Passing, which appear in
        // both the technical and goalkeeping packs; the order of the blocks below decides which of
        // those two values wins.
        var flat = new Dictionary<AttributeType, int>();

        // A null Technical pack adds no technical keys, which leaves FirstTouch and Passing free
        // for the goalkeeping block to fill.
        if (attributes.Technical is { } technical)
        {
            flat[AttributeType.Crossing] = technical.Crossing;
            flat[AttributeType.Dribbling] = technical.Dribbling;
            flat[AttributeType.Finishing] = technical.Finishing;
            flat[AttributeType.FirstTouch] = technical.FirstTouch;
            flat[AttributeType.Heading] = technical.Heading;
            flat[AttributeType.LongShots] = technical.LongShots;
            flat[AttributeType.Marking] = technical.Marking;
            flat[AttributeType.Passing] = technical.Passing;
            flat[AttributeType.Tackling] = technical.Tackling;
            flat[AttributeType.Technique] = technical.Technique;
        }

        // Mental and Physical are read with no null check, so each result holds all 14 mental and
        // 8 physical keys.
        var mental = attributes.Mental;
        flat[AttributeType.Aggression] = mental.Aggression;
        flat[AttributeType.Anticipation] = mental.Anticipation;
        flat[AttributeType.Bravery] = mental.Bravery;
        flat[AttributeType.Composure] = mental.Composure;
        flat[AttributeType.Concentration] = mental.Concentration;
        flat[AttributeType.Decisions] = mental.Decisions;
        flat[AttributeType.Determination] = mental.Determination;
        flat[AttributeType.Flair] = mental.Flair;
        flat[AttributeType.Leadership] = mental.Leadership;
        flat[AttributeType.OffTheBall] = mental.OffTheBall;
        flat[AttributeType.Positioning] = mental.Positioning;
        flat[AttributeType.Teamwork] = mental.Teamwork;
        flat[AttributeType.Vision] = mental.Vision;
        flat[AttributeType.WorkRate] = mental.WorkRate;

        var physical = attributes.Physical;
        flat[AttributeType.Acceleration] = physical.Acceleration;
        flat[AttributeType.Agility] = physical.Agility;
        flat[AttributeType.Balance] = physical.Balance;
        flat[AttributeType.JumpingReach] = physical.JumpingReach;
        flat[AttributeType.NaturalFitness] = physical.NaturalFitness;
        flat[AttributeType.Pace] = physical.Pace;
        flat[AttributeType.Stamina] = physical.Stamina;
        flat[AttributeType.Strength] = physical.Strength;

        // The eleven goalkeeper-only keys are written with the indexer, because no earlier block
        // uses them.
        if (attributes.Goalkeeping is { } gk)
        {
            flat[AttributeType.AerialReach] = gk.AerialReach;
            flat[AttributeType.CommandOfArea] = gk.CommandOfArea;
            flat[AttributeType.Communication] = gk.Communication;
            flat[AttributeType.Eccentricity] = gk.Eccentricity;
            flat[AttributeType.Handling] = gk.Handling;
            flat[AttributeType.Kicking] = gk.Kicking;
            flat[AttributeType.OneOnOnes] = gk.OneOnOnes;
            flat[AttributeType.PunchingTendency] = gk.PunchingTendency;
            flat[AttributeType.Reflexes] = gk.Reflexes;
            flat[AttributeType.RushingOutTendency] = gk.RushingOutTendency;
            flat[AttributeType.Throwing] = gk.Throwing;
            // GK pack also carries Passing and FirstTouch; fall back only if
            // the Technical pack didn't already supply them.
            flat.TryAdd(AttributeType.FirstTouch, gk.FirstTouch);
            // For example, a player with Technical Passing 12 and goalkeeping Passing 8 flattens
            // to 12. ApplyProjected later writes that one Passing value into both packs, so the
            // goalkeeping Passing becomes 12 unless the dictionary was changed.
            flat.TryAdd(AttributeType.Passing, gk.Passing);
        }

        // Set pieces add four keys when the pack is present and nothing when it is null.
        if (attributes.SetPieces is { } setPieces)
        {
            flat[AttributeType.Corners] = setPieces.Corners;
            flat[AttributeType.FreeKickTaking] = setPieces.FreeKickTaking;
            flat[AttributeType.LongThrows] = setPieces.LongThrows;
            flat[AttributeType.PenaltyTaking] = setPieces.PenaltyTaking;
        }

        // Only four hidden values are flattened. The other hidden fields never enter the
        // dictionary, and ApplyProjected takes them straight from the source.
        if (attributes.Hidden is { } hidden)
        {
            flat[AttributeType.Consistency] = hidden.Consistency;
            flat[AttributeType.ImportantMatches] = hidden.ImportantMatches;
            flat[AttributeType.Pressure] = hidden.Pressure;
            flat[AttributeType.Temperament] = hidden.Temperament;
        }

        // A player with only the Mental and Physical packs present returns 22 entries.
        return flat;
    }

    /// <summary>
    /// Applies a projected dictionary back onto a packed player. Any key
    /// missing from <paramref name="projected"/> keeps its current value.
    /// </summary>
    public static PlayerAttributes ApplyProjected(PlayerAttributes source,
        IReadOnlyDictionary<AttributeType, int> projected)
    {
        // This helper is the single lookup for every field: it takes the projected value when the
        // key exists and the source value otherwise. A partial dictionary therefore changes only
        // the keys it contains. Values are used as given, with no range check.
        int Get(AttributeType type, int fallback) =>
            projected.TryGetValue(type, out var value) ? value : fallback;

        // A new object is built and the source is only read. Each optional pack is rebuilt only
        // when the source has one, so a projected key for a pack the source lacks is dropped. For
        // example, a Corners entry does nothing for a player whose SetPieces is null. The
        // projected FirstTouch and Passing values are written into both the goalkeeping and the
        // technical packs. In Hidden, the nine fields that Flatten never exposes are taken
        // straight from the source.
        var result = new PlayerAttributes
        {
            Goalkeeping = source.Goalkeeping is { } gk ? new Goalkeeping
            {
                AerialReach = Get(AttributeType.AerialReach, gk.AerialReach),
                CommandOfArea = Get(AttributeType.CommandOfArea, gk.CommandOfArea),
                Communication = Get(AttributeType.Communication, gk.Communication),
                Eccentricity = Get(AttributeType.Eccentricity, gk.Eccentricity),
                FirstTouch = Get(AttributeType.FirstTouch, gk.FirstTouch),
                Handling = Get(AttributeType.Handling, gk.Handling),
                Kicking = Get(AttributeType.Kicking, gk.Kicking),
                OneOnOnes = Get(AttributeType.OneOnOnes, gk.OneOnOnes),
                Passing = Get(AttributeType.Passing, gk.Passing),
                PunchingTendency = Get(AttributeType.PunchingTendency, gk.PunchingTendency),
                Reflexes = Get(AttributeType.Reflexes, gk.Reflexes),
                RushingOutTendency = Get(AttributeType.RushingOutTendency, gk.RushingOutTendency),
                Throwing = Get(AttributeType.Throwing, gk.Throwing)
            } : null,
            SetPieces = source.SetPieces is { } sp ? new Models.Attributes.SetPieces
            {
                Corners = Get(AttributeType.Corners, sp.Corners),
                FreeKickTaking = Get(AttributeType.FreeKickTaking, sp.FreeKickTaking),
                LongThrows = Get(AttributeType.LongThrows, sp.LongThrows),
                PenaltyTaking = Get(AttributeType.PenaltyTaking, sp.PenaltyTaking)
            } : null,
            Technical = source.Technical is { } tech ? new Technical
            {
                Crossing = Get(AttributeType.Crossing, tech.Crossing),
                Dribbling = Get(AttributeType.Dribbling, tech.Dribbling),
                Finishing = Get(AttributeType.Finishing, tech.Finishing),
                FirstTouch = Get(AttributeType.FirstTouch, tech.FirstTouch),
                Heading = Get(AttributeType.Heading, tech.Heading),
                LongShots = Get(AttributeType.LongShots, tech.LongShots),
                Marking = Get(AttributeType.Marking, tech.Marking),
                Passing = Get(AttributeType.Passing, tech.Passing),
                Tackling = Get(AttributeType.Tackling, tech.Tackling),
                Technique = Get(AttributeType.Technique, tech.Technique)
            } : null,
            Mental = new Mental
            {
                Aggression = Get(AttributeType.Aggression, source.Mental.Aggression),
                Anticipation = Get(AttributeType.Anticipation, source.Mental.Anticipation),
                Bravery = Get(AttributeType.Bravery, source.Mental.Bravery),
                Composure = Get(AttributeType.Composure, source.Mental.Composure),
                Concentration = Get(AttributeType.Concentration, source.Mental.Concentration),
                Decisions = Get(AttributeType.Decisions, source.Mental.Decisions),
                Determination = Get(AttributeType.Determination, source.Mental.Determination),
                Flair = Get(AttributeType.Flair, source.Mental.Flair),
                Leadership = Get(AttributeType.Leadership, source.Mental.Leadership),
                OffTheBall = Get(AttributeType.OffTheBall, source.Mental.OffTheBall),
                Positioning = Get(AttributeType.Positioning, source.Mental.Positioning),
                Teamwork = Get(AttributeType.Teamwork, source.Mental.Teamwork),
                Vision = Get(AttributeType.Vision, source.Mental.Vision),
                WorkRate = Get(AttributeType.WorkRate, source.Mental.WorkRate)
            },
            Physical = new Physical
            {
                Acceleration = Get(AttributeType.Acceleration, source.Physical.Acceleration),
                Agility = Get(AttributeType.Agility, source.Physical.Agility),
                Balance = Get(AttributeType.Balance, source.Physical.Balance),
                JumpingReach = Get(AttributeType.JumpingReach, source.Physical.JumpingReach),
                NaturalFitness = Get(AttributeType.NaturalFitness, source.Physical.NaturalFitness),
                Pace = Get(AttributeType.Pace, source.Physical.Pace),
                Stamina = Get(AttributeType.Stamina, source.Physical.Stamina),
                Strength = Get(AttributeType.Strength, source.Physical.Strength)
            },
            Hidden = source.Hidden is { } hid ? new Hidden
            {
                Adaptability = hid.Adaptability,
                Ambition = hid.Ambition,
                Consistency = Get(AttributeType.Consistency, hid.Consistency),
                Controversy = hid.Controversy,
                Dirtiness = hid.Dirtiness,
                ImportantMatches = Get(AttributeType.ImportantMatches, hid.ImportantMatches),
                InjuryProneness = hid.InjuryProneness,
                Loyalty = hid.Loyalty,
                Pressure = Get(AttributeType.Pressure, hid.Pressure),
                Professionalism = hid.Professionalism,
                Sportsmanship = hid.Sportsmanship,
                Temperament = Get(AttributeType.Temperament, hid.Temperament),
                Versatility = hid.Versatility
            } : null
        };

        // The result contains only the packs and fields set in the initializer above.
        return result;
    }
}
