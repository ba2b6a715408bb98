/*
 * Staff interest bands ascending, from RuledOut at zero to Definitely at four.
 */
namespace FMScoring;

public enum StaffInterestBand
{
    RuledOut,
    NotInterested,
    Unlikely,
    Likely,
    Definitely,
}
