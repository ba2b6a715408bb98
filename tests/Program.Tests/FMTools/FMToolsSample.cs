/*
 * Builds fixed test players for the FMTools tests. One integer fills every technical, goalkeeping,
 * set-piece, mental and physical attribute, so any score that weighs attributes can be predicted
 * from that one number. Player wraps those attributes with a fixed id, name and age, the given
 * position text, and the given ratings, or empty ratings when none are passed.
 */
using FMReader.Models;
using FMTools.Models.Attributes;

namespace FMToolsTests;

/// <summary>Builds test players whose every attribute holds one value.</summary>
internal static class FMToolsSample
{
    /// <summary>
    /// Each call builds new objects, so a test can change one attribute, such as stamina or
    /// goalkeeper passing, without touching another test's player.
    /// </summary>
    public static PlayerAttributes Attributes(int value) => new()
    {
        Technical = new Technical
        {
            Crossing = value, Dribbling = value, Finishing = value, FirstTouch = value, Heading = value,
            LongShots = value, Marking = value, Passing = value, Tackling = value, Technique = value,
        },
        Goalkeeping = new Goalkeeping
        {
            AerialReach = value, CommandOfArea = value, Communication = value, Eccentricity = value, FirstTouch = value,
            Handling = value, Kicking = value, OneOnOnes = value, Passing = value, PunchingTendency = value,
            Reflexes = value, RushingOutTendency = value, Throwing = value,
        },
        SetPieces = new SetPieces { Corners = value, FreeKickTaking = value, LongThrows = value, PenaltyTaking = value },
        Mental = new Mental
        {
            Aggression = value, Anticipation = value, Bravery = value, Composure = value, Concentration = value,
            Decisions = value, Determination = value, Flair = value, Leadership = value, OffTheBall = value,
            Positioning = value, Teamwork = value, Vision = value, WorkRate = value,
        },
        Physical = new Physical
        {
            Acceleration = value, Agility = value, Balance = value, JumpingReach = value, NaturalFitness = value,
            Pace = value, Stamina = value, Strength = value,
        },
    };

    public static FoundPlayer Player(int value, string position, PositionRatings? ratings = null) => new()
    {
        UniqueId = "2000000123",
        Name = "Test Player",
        Age = 19,
        Position = position,
        Positions = ratings ?? new PositionRatings(),
        Attributes = Attributes(value),
    };
}
