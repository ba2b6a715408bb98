namespace IxreVia.Application.Intake;

/// <summary>What a built player carries beyond his attributes: height, preferred moves and nation, each null when unknown.</summary>
public sealed record PlayerIdentity(int? HeightCm, ulong TraitMask, int? NationId);
