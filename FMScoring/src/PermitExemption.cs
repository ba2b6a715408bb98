/*
 * Three exemption outcomes; Unknown is zero, so a default value reads undecided.
 */
namespace FMScoring;

public enum PermitExemption
{
    Unknown,
    Exempt,
    NotExempt,
}
