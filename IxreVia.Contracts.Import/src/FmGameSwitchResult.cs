using IxreVia.Contracts;
using FMPlugin.Contracts;

namespace IxreVia.Contracts.Import;

/// <summary>
/// What switching the active game actually amounted to, so the caller can say so instead of
/// leaving the user to work out why an override takes precedence.
/// </summary>
public sealed record FmGameSwitchResult(
    /// <summary>The game that was asked for.</summary>
    FmGame Requested,
    /// <summary>The game the app is actually pointed at, which differs when an override pins it.</summary>
    FmGame Active,
    /// <summary>The folder left in use once the switch finished.</summary>
    string Folder,
    /// <summary>The folder that was adopted in place of the default for <see cref="Requested"/>, if any.</summary>
    string? AdoptedFolder = null)
{
    /// <summary>
    /// True when a <c>FM26TOOLS_FM_GAME</c> environment override is ignoring the choice.
    /// </summary>
    public bool PinnedByEnvironment => Active != Requested;

    /// <summary>True when the folder being used already holds a save.</summary>
    public bool FolderHasSaves => FmUserDataLocations.HasSaves(Folder);

    /// <summary>A sentence for the user that is always truthful and never implies data moved.</summary>
    public string Summary
    {
        get
        {
            // Checked first: when the environment pins another game, neither the adopted folder
            // nor the saves test describes the requested game.
            if (PinnedByEnvironment)
                return $"FM26TOOLS_FM_GAME keeps this app on {Active.ShortName}, so {Requested.ShortName} was stored for "
                    + "next time but is not in use.";

            if (AdoptedFolder is not null)
                return $"Now using {Active.ShortName}, with the saves found in {AdoptedFolder}.";

            // FolderHasSaves reads the disk each time Summary is read, so the wording follows the
            // folder's current contents.
            return FolderHasSaves
                ? $"Now using {Active.ShortName}, with the saves in {Folder}."
                : $"Now using {Active.ShortName}, but {Folder} has no saves - choose the folder {Active.Name} "
                    + "saves into.";
        }
    }
}
