namespace IxreVia.Contracts.Import;

/// <summary>Where the save a plugin streams was read from.</summary>
public enum SaveGameSource
{
    /// <summary>A save file in the game's own saves folder.</summary>
    SaveFolder,

    /// <summary>A save file handed in from elsewhere.</summary>
    Upload,
}
