/*
 * Popup that displays a match engine breakdown via a wrapping binding context and closes on
 * request.
 */
using CommunityToolkit.Maui.Views;
using FMDbApp.Models;

namespace FMDbApp.Popups;

public partial class MatchEngineBreakdownPopup : Popup
{
    public MatchEngineBreakdownPopup(MatchEngineBreakdown breakdown)
    {
        // Builds the XAML-defined view before bindings are attached.
        InitializeComponent();
        BindingContext = new MatchEngineBreakdownContext(breakdown);
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}
