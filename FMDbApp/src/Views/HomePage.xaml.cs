/*
 * Code-behind for the hub page, which binds the injected view model and opens player details
 * through Shell navigation when the view model raises a player request. On each appearance it runs
 * the refresh command and listens for save changes, which run that refresh again until the page
 * disappears. A horizontal competitions strip gets back and next arrows that page it and show only
 * while there is room to scroll that way. Pitch slots show a hover tip, and tapping the summary
 * stats opens popups that hand actions back to the view model.
 */
using System.Globalization;
using CommunityToolkit.Maui.Extensions;
using FMDbApp.ViewModels;
using IxreVia.ViewModels.Contracts;
using FMDbApp.Popups;
using FMDbApp.Services;
using System.Threading.Tasks;

namespace FMDbApp.Views;

public partial class HomePage : ContentPage
{
    private readonly HomeViewModel _viewModel;
    private readonly SaveInfoDialogService _saveInfo;

    public HomePage(HomeViewModel viewModel, SaveInfoDialogService saveInfo)
    {
        // Named elements exist only after InitializeComponent, so AmbitionsSection must be filled
        // after it.
        InitializeComponent();
        AmbitionsSection.Content = BuildAmbitionsSection();
        BindingContext = _viewModel = viewModel;
        _saveInfo = saveInfo;
        // The id is formatted with the invariant culture so the query value reads the same in
        // every locale.
        viewModel.PlayerOpenRequested += (_, id) =>
            Shell.Current.GoToAsync("PlayerInformation", new ShellNavigationQueryParameters
            {
                ["playerId"] = id.ToString(CultureInfo.InvariantCulture),
            });
    }

    private void OnCompetitionsSized(object sender, EventArgs e)
    {
        UpdateCompetitionArrows();
    }

    private void OnCompetitionsScrolled(object sender, ScrolledEventArgs e)
    {
        UpdateCompetitionArrows();
    }

    private void UpdateCompetitionArrows()
    {
        // max is how far the strip overflows the viewport; the 1-unit margins absorb rounding.
        // With a strip 900 wide and a viewport 600 wide, max is 300: at ScrollX 0 only Next shows,
        // and at 299.5 only Back shows.
        double max = CompetitionsStrip.Width - CompetitionsScroll.Width;
        CompetitionsBack.IsVisible = max > 1 && CompetitionsScroll.ScrollX > 1;
        CompetitionsNext.IsVisible = max > 1 && CompetitionsScroll.ScrollX < max - 1;
    }

    private void OnCompetitionsBack(object sender, EventArgs e)
    {
        // The paging task is not awaited, so the handler returns at once.
        _ = PageCompetitions(-1);
    }

    private void OnCompetitionsNext(object sender, EventArgs e)
    {
        _ = PageCompetitions(1);
    }

    private async Task PageCompetitions(int direction)
    {
        // One page is the viewport minus 112, but never less than 112. A width of 400 steps 288; a
        // width of 150 steps 112.
        double page = Math.Max(112, CompetitionsScroll.Width - 112);
        double max = Math.Max(0, CompetitionsStrip.Width - CompetitionsScroll.Width);
        // Clamping keeps the target between the start and the end of the overflow.
        double target = Math.Clamp(CompetitionsScroll.ScrollX + direction * page, 0, max);
        await CompetitionsScroll.ScrollToAsync(target, 0, true);
        // The arrows are recomputed after the animated scroll completes, from its final offset.
        UpdateCompetitionArrows();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.RefreshCommand.Execute(null);
        // Refresh the hub whenever a new save is loaded so its tiles never go stale.
        _saveInfo.SaveChanged += OnSaveChanged;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Removing the handler here pairs with the subscription in OnAppearing, so a hidden page
        // does not refresh, and repeated appearances do not stack handlers.
        _saveInfo.SaveChanged -= OnSaveChanged;
    }

    private void OnSaveChanged()
    {
        _viewModel.RefreshCommand.Execute(null);
    }

    private void OnPitchLegendEntered(object sender, PointerEventArgs e)
    {
        PitchLegendPanel.IsVisible = true;
    }

    private void OnPitchLegendExited(object sender, PointerEventArgs e)
    {
        PitchLegendPanel.IsVisible = false;
    }

    private void OnPitchSlotEntered(object sender, PointerEventArgs e)
    {
        // Senders without a HubPitchSlot context are ignored and leave the tip unchanged.
        if (sender is not BindableObject box || box.BindingContext is not HubPitchSlot slot)
            return;
        PitchSlotTip.BindingContext = slot;
        // Side the tip toward the middle of the pitch so it never runs off-screen: slots on
        // the left half open right, slots on the right half open left.
        PitchSlotTip.HorizontalOptions = slot.Bounds.X < 0.5
            ? LayoutOptions.End
            : LayoutOptions.Start;
        PitchSlotTip.IsVisible = true;
    }

    private void OnYouthStatTapped(object sender, TappedEventArgs e)
    {
        // The popup receives OpenPlayer so choosing a youth player opens that player's page.
        this.ShowPopupAsync(new HubYouthPopup(_viewModel.YouthPlayers, _viewModel.OpenPlayer));
    }

    private void OnTargetsStatTapped(object sender, TappedEventArgs e)
    {
        this.ShowPopupAsync(new SquadTargetsPopup(
            _viewModel.TargetSpend,
            line => _viewModel.OpenPlayer(line.UniqueId)));
    }

    private void OnSquadContractsTapped(object sender, TappedEventArgs e)
    {
        this.ShowPopupAsync(new HubContractsPopup(
            _viewModel.SquadContractLines, staff: false,
            _viewModel.ContractCaText, _viewModel.OpenPlayer,
            () => _viewModel.OpenCommand.Execute(_viewModel.ContractsSquadTile)));
    }

    private void OnStaffContractsTapped(object sender, TappedEventArgs e)
    {
        // Staff lines get no player opener; the last callback opens the staff contracts tile
        // instead.
        this.ShowPopupAsync(new HubContractsPopup(
            _viewModel.StaffContractLines, staff: true,
            _viewModel.ContractCaText, openPlayer: null,
            () => _viewModel.OpenCommand.Execute(_viewModel.ContractsStaffTile)));
    }

    private void OnStaffTargetsTapped(object sender, TappedEventArgs e)
    {
        this.ShowPopupAsync(new HubStaffTargetsPopup(
            _viewModel.StaffTargets, _viewModel.StaffCaText,
            () => _viewModel.OpenCommand.Execute(_viewModel.Staff.Companion)));
    }

    private void OnPitchSlotExited(object sender, PointerEventArgs e)
    {
        // Only drop the tip when the pointer left the slot it belongs to.
        if (sender is BindableObject box &&
            ReferenceEquals(box.BindingContext, PitchSlotTip.BindingContext))
        {
            // Hiding the tip leaves its BindingContext on the last slot until another slot is
            // entered.
            PitchSlotTip.IsVisible = false;
        }
    }
}
