using FMPlugin.Contracts;
using FMTools.Graphics;
using FMTools.Player;

namespace FMDbApp.Services;

/// <summary>The portrait and face services the player pages share, registered together.</summary>
public static class FmToolsServices
{
    /// <summary>
    /// Registers the portrait resolver (the user's own pictures first, then the game's graphics folder), the history
    /// of generated faces in the tools folder, and the player image writer.
    /// </summary>
    public static IServiceCollection AddFmTools(this IServiceCollection services)
    {
        services.AddSingleton(_ => new PlayerPortraitResolver(
        [
            new CustomImageSource(new UserGraphicsPortraitSource(FmCustomPlayerImages.FolderPath)),
            new UserGraphicsPortraitSource(Path.Combine(FmToolsFolders.FmUserDataFolder, "graphics")),
        ]));
        services.AddSingleton(_ => new GeneratedFaceHistory(Path.Combine(FmToolsFolders.RootFolder, "GeneratedFaces")));
        services.AddSingleton<PlayerImageWriter>();
        return services;
    }

    /// <summary>The custom image folder, indexed as a graphics folder is; what it finds is a custom image.</summary>
    private sealed class CustomImageSource(UserGraphicsPortraitSource folder) : IPlayerPortraitSource
    {
        public PlayerPortraitSource Kind => PlayerPortraitSource.CustomImage;

        public PlayerPortrait? TryRead(string uniqueId) => folder.TryRead(uniqueId) is { } found ? found with { Source = Kind } : null;
    }
}
