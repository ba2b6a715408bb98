using IxreVia.Contracts.Import;
using FMTools.Models;

namespace FMScoring;

/// <summary>Attaches the club-side inputs the player window supplies from the caller's own data.</summary>
public static class JoinLikelihoodClubInputs
{
    /// <summary>Attaches the owning club's reputation.</summary>
    public static JoinLikelihoodInputs ForClub(this JoinLikelihoodInputs inputs, ManagedClub? club)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // A null club clears any reputation already set, which leaves the estimate Unknown.
        return inputs with { OurClubReputation = club?.TrustedReputation };
    }
}
