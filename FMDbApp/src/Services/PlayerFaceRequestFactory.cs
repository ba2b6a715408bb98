using FMPlugin.Contracts;

namespace FMDbApp.Services;

/// <summary>
/// Checks for an FM Tools custom player image.
/// </summary>
public static class PlayerFaceRequestFactory
{
    /// <returns>Whether an FM Tools custom image exists for this player.</returns>
    public static bool HasFace(string? uniqueId) =>
        !string.IsNullOrWhiteSpace(uniqueId) && File.Exists(FmCustomPlayerImages.GetImagePath(uniqueId));
}
