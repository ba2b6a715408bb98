namespace IxreVia.Contracts.Staff;

/// <summary>
/// Document persisté du staff planner : cibles par poste, plafond de salaire,
/// limite de candidats par poste (solver) et staff conservé.
/// </summary>
public sealed class StaffPlanDocument
{
    /// <summary>Cibles par poste : le candidat visé plus son flanc (0 = propre effectif, 1 = rival).</summary>
    public List<StaffPlanTarget> Targets { get; set; } = new();

    /// <summary>Plafond de salaire (non renseigné = pas de plafond).</summary>
    public long? WageCap { get; set; }

    /// <summary>Candidats par poste pour le solver.</summary>
    public Dictionary<string, int> Limits { get; set; } = new();

    /// <summary>Core staff conservé.</summary>
    public List<long> Kept { get; set; } = new();
}

/// <summary>
/// One entry of Targets. RoleKey defaults to an empty string rather than null. A missing StaffId
/// reads as 0 and a missing Active as false. Side is not validated here, so values other than 0 and
/// 1 pass through.
/// </summary>
public sealed class StaffPlanTarget
{
    /// <summary>Poste (RoleMap key).</summary>
    public string RoleKey { get; set; } = string.Empty;

    /// <summary>Candidat visé.</summary>
    public long StaffId { get; set; }

    /// <summary>Nom du candidat.</summary>
    public string? Name { get; set; }

    /// <summary>Statut actif.</summary>
    public bool Active { get; set; }

    /// <summary>Flanc (0 = propre effectif, 1 = rival).</summary>
    public int Side { get; set; }
}
