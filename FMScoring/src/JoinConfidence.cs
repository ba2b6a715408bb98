/*
 * Confidence levels ordered None, Low, Medium, High, so higher levels compare greater.
 */
namespace FMScoring;

public enum JoinConfidence
{
    None,
    Low,
    Medium,
    High,
}
