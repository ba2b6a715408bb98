/*
 * Opens the PlayerInformation route for a chosen player, passing the player's id as a query
 * parameter.
 */
using CommunityToolkit.Maui.Converters;
using FMTools;
using System.Globalization;

namespace FMDbApp.Views
{
    public partial class SeasonReviewPage : ContentPage
    {
        private static void OnPlayerSelected(object sender, long id)
        {
            // The navigation task is discarded rather than awaited; the id is formatted
            // invariantly for the receiving page.
            _ = Shell.Current.GoToAsync("PlayerInformation", new ShellNavigationQueryParameters
            {
                ["playerId"] = id.ToString(CultureInfo.InvariantCulture)
            });
        }
    }
}
