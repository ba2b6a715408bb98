/*
 * Shell navigation supplies a playerId text value, which is parsed to a number and passed to the
 * injected view model as the target player.
 */
using FMDbApp.ViewModels;

namespace FMDbApp.Views;

[QueryProperty(nameof(PlayerId), "playerId")]
public partial class SimilarPlayersPage : ContentPage
{
    readonly SimilarPlayersViewModel _viewModel;

    /// <summary>
    /// Shell passes playerId via query string.
    /// </summary>
    public string PlayerId
    {
        set
        {
            // Non-numeric or empty values are dropped without error, and SetTarget is not called.
            if (long.TryParse(value, out var id))
                _viewModel.SetTarget(id);
        }
    }

    public SimilarPlayersPage(SimilarPlayersViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
    }
}
