/*
 * Builds the MAUI application by configuring popup defaults and fonts, then filling the dependency
 * container with pages, view models, stores and services. Several registrations use factory
 * lambdas that subscribe one singleton to another's events, or pass callbacks that are evaluated
 * later instead of fixed values. Nothing in these factories runs until the service is first
 * resolved, so registration order only matters relative to `builder.Build()`. After the build, the
 * pocket server pieces are started only when `PocketServer.Offered` is true. A private helper
 * finds a build helper client from the main bundle path and bridges its JSON projection pages to
 * the registered batch projector.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using IxreVia.Application.Squad;
using FMTools;
using FMPlayerDb;
using FMPlayerDb.Ingest;
using FMPlugin.Contracts;
using FMReader.Models;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Settings;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMDbApp.Services.Pocket;
using FMDbApp.ViewModels;
using FMDbApp.Views;
using FMPlayerDb.Pages;
using FMTools.Player;
using Huddle.Server;
using Radzen;

namespace FMDbApp;

public static class MauiProgram
{
    /// <summary>
    /// Returns the built app. Every service registration has to happen before `builder.Build()`,
    /// because the container cannot be changed afterwards.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit(options =>
            {
                // The default popup background is transparent with zero padding, so popup content
                // supplies its own background. The 30-unit margin keeps each popup away from the
                // window edges.
                options.SetPopupDefaults(new DefaultPopupSettings
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
                    Padding = new Thickness(0),
                    Margin = new Thickness(30)
                });
                // A null shape and a null shadow mean default popup options draw no outline and no
                // shadow around the content.
                options.SetPopupOptionsDefaults(new DefaultPopupOptionsSettings
                {
                    Shape = null,
                    Shadow = null
                });
            })
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that views use as a font family. The first
                // argument must match a font file bundled with the app.
                fonts.AddFont("Inter-Regular.ttf", "InterRegular");
                fonts.AddFont("Inter-Medium.ttf", "InterMedium");
                fonts.AddFont("Inter-SemiBold.ttf", "InterSemiBold");
                fonts.AddFont("TablerIcons.ttf", "TablerIcons");
                fonts.AddFont("CascadiaMono.ttf", "Mono");
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddRadzenComponents();

        // Transient registrations give a new instance on every resolve, while singletons share one
        // instance for the container's lifetime.
        builder.Services.AddTransient<AppShell>();
        builder.Services.AddTransient<HomePage>();
        builder.Services.AddTransient<HomeViewModel>();
        builder.Services.AddSingleton<YouthFaces>();
        builder.Services.AddSingleton<SquadPlannerPage>();
        // `ActivatorUtilities` fills the constructor from the provider, and the factory then hooks
        // the shortlist service to target list changes. Because the view model is a singleton,
        // this subscription is made once and lasts as long as the app. The `ShortlistService`
        // singleton is created here the first time the planner is resolved.
        builder.Services.AddSingleton<IxreVia.ViewModels.Squad.SquadPlannerViewModel>(provider =>
        {
            var viewModel = ActivatorUtilities.CreateInstance<IxreVia.ViewModels.Squad.SquadPlannerViewModel>(provider);
            var shortlists = provider.GetRequiredService<ShortlistService>();
            viewModel.TargetListsChanged += (_, lists) => shortlists.KeepTargetsInBackground(lists.All, lists.Describe);
            return viewModel;
        });
        builder.Services.AddTransient<PlayerInformationPage>();
        builder.Services.AddTransient<PlayerInformationViewModel>();
        builder.Services.AddTransient<SimilarPlayersPage>();
        // The page is transient but its view model is a singleton, so every new
        // `SimilarPlayersPage` instance works with the same view model state.
        builder.Services.AddSingleton<SimilarPlayersViewModel>();
        builder.Services.AddSingleton<IxreVia.Application.Players.Similarity.ShapePopulationCache>();
        builder.Services.AddSingleton<IxreVia.Application.Players.Similarity.SimilarPlayerFinder>();
        builder.Services.AddSingleton<PlayerSearchPage>();
        builder.Services.AddSingleton<DetailedStatsPage>();
        builder.Services.AddSingleton<StaffSearchPage>();
        builder.Services.AddSingleton<StaffPlannerPage>();
        builder.Services.AddTransient<HolidayModePage>();
        builder.Services.AddTransient<ContractsPage>();
        builder.Services.AddSingleton<ContractsPageState>();
        builder.Services.AddSingleton<HolidayModeService>();
        builder.Services.AddTransient<ManagerEditorPage>();
        builder.Services.AddSingleton<ManagerEditorService>();
        builder.Services.AddSingleton<RegenWatcherPage>();
        builder.Services.AddSingleton<RegenWatchService>();
        builder.Services.AddTransient<LegendsPage>();
        builder.Services.AddTransient<LegendsViewModel>();
        builder.Services.AddSingleton<LegendStore>();
        builder.Services.AddTransient<CompetitionTrackerPage>();
        builder.Services.AddTransient<IxreVia.ViewModels.Competitions.CompetitionTrackerViewModel>();
        builder.Services.AddTransient<SeasonReviewPage>();
        builder.Services.AddSingleton<IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel>();
        builder.Services.AddSingleton<IxreVia.ViewModels.SeasonReview.ISeasonReviewSource, SeasonReviewSource>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Ambitions.IAmbitionSeasonSource, HolidayAmbitionSeason>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Ambitions.AmbitionTracker>();
        builder.Services.AddTransient<IxreVia.ViewModels.Ambitions.AmbitionsViewModel>();
        builder.Services.AddTransient<AmbitionsPage>();
        builder.Services.AddTransient<IntakeReviewPage>();
        builder.Services.AddTransient<IntakeReviewViewModel>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Players.PlayerSearchViewModel>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Players.ProfileSearchSession>();
        // The last argument is a factory rather than an instance. Each call creates a fresh
        // `PlayerSearchViewModel` that is separate from the singleton registered above, so
        // searches run by the watch do not touch the search page's view model.
        builder.Services.AddSingleton(provider => new IxreVia.ViewModels.Squad.ProfileMatchWatch(
            provider.GetRequiredService<IxreVia.ViewModels.Squad.SquadPlannerViewModel>(),
            provider.GetRequiredService<IPageStateStore>(),
            provider.GetRequiredService<ICareerContext>(),
            () => ActivatorUtilities.CreateInstance<IxreVia.ViewModels.Players.PlayerSearchViewModel>(provider)));
        builder.Services.AddSingleton<IxreVia.ViewModels.Stats.DetailedStatsViewModel>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Staff.StaffSearchViewModel>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Staff.StaffPlannerViewModel>();
        // The store is constructed by hand so that every `TargetsChanged` event is queued into
        // `PendingSaveChanges` as added and removed staff. `PendingSaveChanges` is registered
        // further down, which still works because it is only resolved when this factory runs.
        builder.Services.AddSingleton(provider =>
        {
            var store = new IxreVia.ViewModels.Staff.StaffPlanStore(provider.GetRequiredService<IPageStateStore>());
            var pending = provider.GetRequiredService<PendingSaveChanges>();
            store.TargetsChanged += (_, change) => pending.QueueStaff(change.Added, change.Removed);
            return store;
        });
        builder.Services.AddSingleton<PassSession>();
        builder.Services.AddSingleton<BackroomClient>();
        builder.Services.AddSingleton<AppSignIn>();
        builder.Services.AddSingleton<EntitlementService>();
        builder.Services.AddSingleton<PassPromptService>();
        builder.Services.AddTransient<AccountViewModel>();
        builder.Services.AddSingleton<FMTools.Projection.IBatchAttributeProjector, RemoteBatchAttributeProjector>();
        builder.Services.AddSingleton<FMTools.Projection.IPlayerTrajectoryProjector, RemotePlayerTrajectoryProjector>();
        // The concrete type is registered first and the interface then forwards to it. As a
        // result, `IStaffProjector` and `RemoteStaffProjector` resolve to one shared instance. A
        // direct `AddSingleton<IStaffProjector, RemoteStaffProjector>` would create a second
        // instance instead.
        builder.Services.AddSingleton<RemoteStaffProjector>();
        builder.Services.AddSingleton<IStaffProjector>(provider => provider.GetRequiredService<RemoteStaffProjector>());
        builder.Services.AddSingleton<StaffProjectionFill>();
        builder.Services.AddFmTools();
        builder.Services.AddSingleton<PlayerDatabaseService>();
        builder.Services.AddSingleton<PlayerDbImportService>();
        builder.Services.AddSingleton<SaveGameLoadService>();
        // The projector is handed over as a function, so the `projection` entitlement is checked
        // each time it is invoked. For example, without the entitlement the service gets null, and
        // it gets the projector once the entitlement is present. `GetService` returns null instead
        // of throwing when a service is missing. `BuildHelper()` runs on first resolve and may
        // also yield null.
        builder.Services.AddSingleton(provider =>
        {
            var entitlements = provider.GetRequiredService<EntitlementService>();
            var projector = provider.GetRequiredService<FMTools.Projection.IBatchAttributeProjector>();
            var staffFill = provider.GetRequiredService<StaffProjectionFill>();
            return new DatabaseBuildService(
                provider.GetRequiredService<PlayerDatabaseService>(),
                provider.GetService<ISavePagePreparer>(),
                () => entitlements.Has("projection") ? projector : null,
                staffFill.Begin,
                BuildHelper());
        });
        builder.Services.AddSingleton<SaveWatchService>();
        builder.Services.AddSingleton<FacesCareerPublisher>();
        builder.Services.AddSingleton<ImportDialogService>();
        builder.Services.AddSingleton<PlayerNavigationService>();
        builder.Services.AddSingleton<PlayerSearchReadyService>();
        builder.Services.AddSingleton<DetailedStatsReadyService>();
        builder.Services.AddSingleton<StaffSearchReadyService>();
        builder.Services.AddSingleton<StaffPlannerReadyService>();
        builder.Services.AddSingleton<StaffNavigationService>();
        builder.Services.AddSingleton<SeasonAttributesDialogService>();
        builder.Services.AddSingleton<SaveWriteNotices>();
        builder.Services.AddSingleton<PendingSaveChanges>();
        builder.Services.AddSingleton<SaveChangeWriter>();
        builder.Services.AddSingleton<PendingChangesDialogService>();
        builder.Services.AddSingleton<ShortlistService>();
        builder.Services.AddSingleton<ICareerContext, LocalCareerContext>();
        builder.Services.AddSingleton<SquadScoreSheet>();
        builder.Services.AddSingleton<ICareerGateway, LocalCareerGateway>();
        builder.Services.AddSingleton<IPageStateStore, LocalPageStateStore>();
        // The settings folder sits under the tools root folder, and the next line forwards
        // `IUserSettings` to this same instance.
        builder.Services.AddSingleton(_ => new LocalUserSettings(Path.Combine(FmToolsFolders.RootFolder, "settings")));
        builder.Services.AddSingleton<IUserSettings>(provider => provider.GetRequiredService<LocalUserSettings>());
        builder.Services.AddSingleton<NonCheatMode>();
        builder.Services.AddSingleton<IShortlistContext, LocalShortlistContext>();
        builder.Services.AddSingleton<ColumnLayoutStore>();
        builder.Services.AddSingleton<SeasonStatColumnLayoutStore>();
        builder.Services.AddSingleton<IxreVia.ViewModels.Staff.StaffColumnLayoutStore>();
        builder.Services.AddSingleton<ColumnPresetStore>();
        builder.Services.AddSingleton<CurrentSaveResolver>();
        builder.Services.AddSingleton<FMPlayerDb.YouthIntakeService>();
        builder.Services.AddSingleton<FMPlayerDb.SaveIntakeService>();
        builder.Services.AddSingleton<IntakeSaveReader>();
        builder.Services.AddSingleton<SavePageDocumentsService>();
        // This forwards the interface so that `ISavePagePreparer` and `SavePageDocumentsService`
        // are one object. `DatabaseBuildService` receives that same object.
        builder.Services.AddSingleton<ISavePagePreparer>(services => services.GetRequiredService<SavePageDocumentsService>());
        builder.Services.AddSingleton<IntakeCandidateStore>();
        // The catalog is created at registration time, but it only receives a delegate. The
        // packaged JSON is opened, as a new stream per invocation, only when the catalog calls
        // that delegate.
        builder.Services.AddSingleton(new IxreVia.Application.Intake.LegendTemplateCatalog(() =>
            FileSystem.OpenAppPackageFileAsync("legend_players.json")));
        builder.Services.AddSingleton<FaceHistoryDialogService>();
        builder.Services.AddSingleton<PluginSetupDialogService>();
        builder.Services.AddSingleton<SaveInfoDialogService>();
        builder.Services.AddSingleton(_ => new LegendBuildLedger(LegendBuildLedger.DefaultPath));
        builder.Services.AddSingleton(_ => new IxreVia.Application.Faces.FaceCacheStore(
            IxreVia.Application.Faces.FaceCacheShared.Root, FmCustomPlayerImages.GetImagePath,
            IxreVia.Application.Faces.FaceCacheShared.LimitBytes));
        // The lambda maps a player to a legend look, or to null. It returns null when the ledger
        // has no build for the player, when the catalog has no legend matching `build.Legend`, or
        // when that legend has no `Face`. Only a face that is present reaches `LegendLook.Parse`.
        builder.Services.AddSingleton(provider =>
        {
            var ledger = provider.GetRequiredService<LegendBuildLedger>();
            var legends = provider.GetRequiredService<IxreVia.Application.Intake.LegendTemplateCatalog>();
            return new RemoteFacePortraits(
                provider.GetRequiredService<BackroomClient>(),
                provider.GetRequiredService<EntitlementService>(),
                provider.GetRequiredService<PlayerDatabaseService>(),
                provider.GetRequiredService<IxreVia.Application.Faces.FaceCacheStore>(),
                player =>
                {
                    var build = ledger.For(player);
                    var legend = build is null
                        ? null
                        : legends.Find(build.Legend)?.Face;
                    return legend is null ? null : LegendLook.Parse(
                        legend.Ethnicity,
                        legend.SkinTone,
                        legend.HairColour,
                        legend.HairLength,
                        legend.EyeColour);
                });
        });
        builder.Services.AddSingleton<SearchFacePrefetch>();
        builder.Services.AddSingleton<PlayerScoreDialogService>();
        builder.Services.AddSingleton<AppUpdateService>();
        // Pocket server services have to be added before `Build`, so this check comes ahead of it.
        // The same flag decides after the build whether anything is started.
        if (PocketServer.Offered)
            PocketServer.AddPocketServer(builder.Services);

        var app = builder.Build();
        if (!PocketServer.Offered)
            return app;
        // `GetRequiredService` throws if `PocketNotifier` is not registered. The identical
        // `Offered` check ties this call to the `AddPocketServer` call above.
        app.StartHuddle();
        app.Services.GetRequiredService<PocketNotifier>().Start();
        return app;
    }

    /// <summary>
    /// Looks up a client relative to the main bundle path and returns null when none is found.
    /// `DatabaseBuildService` then receives null in place of a bridge. `ProjectPage` is passed as a
    /// method group, so the bridge chooses which projector to wrap.
    /// </summary>
    private static BuildHelperBridge BuildHelper()
    {
        var client = BuildHelperClient.Find(Foundation.NSBundle.MainBundle.BundlePath);
        return client is null ? null : new BuildHelperBridge(client, ProjectPage);
    }

    /// <summary>Projects the build helper's batches; the desktop protocol is the wire format.</summary>
    private static Func<System.Text.Json.JsonElement, CancellationToken, Task<System.Text.Json.JsonElement>>
        ProjectPage(FMTools.Projection.IBatchAttributeProjector projector) => async (page, cancellationToken) =>
        {
            // A JSON `null` page deserializes to null and is turned into a
            // `ProjectionUnavailableException`. Malformed JSON instead throws from the serializer
            // itself.
            var request = System.Text.Json.JsonSerializer.Deserialize<IxreVia.Contracts.Desktop.ProjectionBatchRequest>(
                              page, IxreVia.Wire.DesktopWire.Json)
                          ?? throw new FMTools.Projection.ProjectionUnavailableException(
                              "the build helper sent an empty projection page");
            // The request is converted from the wire format into the projector's input, and the
            // caller's cancellation token is passed straight through.
            var rows = await projector.ProjectAsync(
                IxreVia.Wire.DesktopWire.FromWire(request), cancellationToken: cancellationToken);
            // The response pairs the attribute list from the request with the projected rows. It
            // is serialized with the same wire options that were used to read the request.
            return System.Text.Json.JsonSerializer.SerializeToElement(
                IxreVia.Wire.DesktopWire.ToWire(request.Attributes, rows),
                IxreVia.Wire.DesktopWire.Json);
        };
}
