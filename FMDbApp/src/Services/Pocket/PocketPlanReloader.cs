using IxreVia.ViewModels.Ambitions;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Squad;
using IxreVia.ViewModels.Staff;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FMDbApp.Services.Pocket;

/// <summary>
/// Works out which pages a phone change reaches — each judges its own state key — and tells them to
/// read again, so the thing a phone filed is on the screen rather than waiting for the page to be
/// left and come back.
/// </summary>
public sealed class PocketPlanReloader(IServiceProvider services, ILogger<PocketPlanReloader> logger)
{
    public void Reload(string careerKey, IReadOnlyCollection<string> documents)
    {
        // The work runs later on the main thread and Reload returns at once, so the phone's reply
        // does not wait for the pages to read again.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                if (documents.Contains("Squad Planner"))
                {
                    var page = services.GetRequiredService<SquadPlannerViewModel>();
                    // A page showing a different career is left alone.
                    if (page is not null && page.LoadedCareerKey == careerKey) await page.LoadAsync();
                }
                if (documents.Contains("Staff Planner"))
                {
                    var store = services.GetRequiredService<StaffPlanStore>();
                    var planner = services.GetRequiredService<StaffPlannerViewModel>();
                    // The store is read again even when only it, and not the planner, is on this
                    // career. It is read before the planner loads.
                    if (store.CareerKey == careerKey || planner.LoadedCareerKey == careerKey)
                        await store.ReloadAsync(careerKey);
                    if (planner.LoadedCareerKey == careerKey) await planner.LoadAsync();
                }
                if (documents.Contains("Ambitions"))
                {
                    var tracker = services.GetRequiredService<AmbitionTracker>();
                    if (tracker is not null && tracker.CareerKey == careerKey)
                        await tracker.LoadAsync();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failure stops the pages after it for this call, and is only logged.
                logger.LogDebug(ex, "Pocket: the pages could not read the plans again for {Career}", careerKey);
            }
        });
    }
}
