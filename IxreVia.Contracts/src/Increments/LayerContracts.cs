namespace IxreVia.Contracts.Increments;

/// <summary>The layer packing contract, shared by the host and the web app.</summary>
public static class LayerContracts
{
    /// <summary>The format the web app opens.</summary>
    public const int Decoded = 2;
}
