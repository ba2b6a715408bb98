/*
 * The eight physical attributes as plain ints; PlayerAttributes creates this pack up front, so
 * zeros may mean unread.
 */
namespace FMTools.Models.Attributes;

public class Physical {
    public int Acceleration { get; set; }
    public int Agility { get; set; }
    public int Balance { get; set; }
    public int JumpingReach { get; set; }
    public int NaturalFitness { get; set; }
    public int Pace { get; set; }
    public int Stamina { get; set; }
    public int Strength { get; set; }
}
