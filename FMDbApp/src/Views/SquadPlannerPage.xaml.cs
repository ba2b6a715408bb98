/*
 * Connects the squad planner view model to the popups, alerts, action sheets and navigation around
 * it, and draws the budget bar and peak-year header in code. The constructor subscribes to the
 * view model's request events. Each handler asks the user, awaits the answer and calls the
 * matching async view-model method only after a pick or confirmation. Figures from _nonCheat reach
 * the view model at construction, on its Changed event and on each appearance. The entitlement
 * subscription lasts only from OnAppearing to OnDisappearing.
 */
using CommunityToolkit.Maui.Extensions;
using IxreVia.Contracts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Squad;
using System.Linq;
using FMDbApp.Controls;
using FMDbApp.Popups;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMDbApp.ViewModels;

namespace FMDbApp.Views;

public partial class SquadPlannerPage : ContentPage
{
    private readonly SquadPlannerViewModel _viewModel;
    private readonly EntitlementService _entitlements;
    private readonly PassGate _pass;
    private readonly NonCheatMode _nonCheat;

    public SquadPlannerPage(SquadPlannerViewModel viewModel, EntitlementService entitlements, PassPromptService prompt, ProfileSearchSession profiles, NonCheatMode nonCheat)
    {
        InitializeComponent();
        // This runs after InitializeComponent, because TacticTabs exists only once the XAML is
        // loaded.
        BindableLayout.SetItemTemplate(TacticTabs, BuildTacticTemplate());
        BindingContext = _viewModel = viewModel;
        _nonCheat = nonCheat;
        _viewModel.Figures = nonCheat.Figures;
        // The new figures are set on the main thread, because that property feeds the bindings.
        nonCheat.Changed += () => MainThread.BeginInvokeOnMainThread(() => _viewModel.Figures = nonCheat.Figures);
        // With the Manual policy, MAUI does not disconnect this page's handlers on its own when
        // the page leaves the visual tree.
        HandlerProperties.SetDisconnectPolicy(this, HandlerDisconnectPolicy.Manual);
        _entitlements = entitlements;
        // One gate is shared by the view model and the player picker's unlock callback, so both
        // use the same entitlements and prompt.
        _pass = new PassGate(entitlements, prompt);
        _viewModel.Pass = _pass;
        // The event's tuple carries the slot, whether the pointer is over it, and the panel's
        // bounds.
        PitchView.SlotSummaryHover += (_, e) => OnSlotSummaryHover(e.Item1, e.Item2, e.Item3);
        ShortlistView.FiguresFor = (slot, player, tier) => _viewModel.FiguresFor(slot, player, tier);
        _viewModel.AssignmentRequested += OnAssignmentRequested;
        _viewModel.PlayerOpenRequested += (_, player) => OpenPlayerInformation(player);
        _viewModel.RoleEditRequested += OnRoleEditRequested;
        _viewModel.ClearSelectionsRequested += OnClearSelectionsRequested;
        _viewModel.AutoPickRequested += OnAutoPickRequested;
        _viewModel.CopyProfileRequested += OnCopyProfileRequested;
        _viewModel.LeagueSpreadRequested += (_, spread) =>
            this.ShowPopupAsync(new SquadLeagueSpreadPopup(spread));
        _viewModel.QuicksetRequested += OnQuicksetRequested;
        _viewModel.CopyPhaseRequested += OnCopyPhaseRequested;
        _viewModel.CopyMonitoredRequested += OnCopyMonitoredRequested;
        _viewModel.TacticImportRequested += OnTacticImportRequested;
        _viewModel.ScoutingRequested += (_, slot) =>
        {
            // The profile search is requested for this slot at the Now tier before the page
            // navigates away; the navigation itself is not awaited.
            profiles.Request(slot, ProfileTier.Now);
            Shell.Current.GoToAsync("PlayerSearch");
        };
        _viewModel.PropertyChanged += (_, e) =>
        {
            // Only these two properties are drawn in code; every other property reaches the page
            // through bindings.
            if (e.PropertyName == nameof(SquadPlannerViewModel.TransferSpend)) ShowTransferSpend(_viewModel.TransferSpend);
            else if (e.PropertyName == nameof(SquadPlannerViewModel.PeakChart)) ShowPeakYears(_viewModel.PeakChart.Years);
        };
    }

    private void ShowTransferSpend(SquadTransferSpend spend)
    {
        // Percentages become proportional widths from 0 to 1. With NowFill 40 and YouthFill 30,
        // now is 0.4 and youth is 0.3. The youth X is then 0.4 / 0.7 ≈ 0.571, which puts its left
        // edge at 0.571 × 0.7 = 0.4, where the Now fill ends. A youth value of 1 or more takes X
        // 0, so nothing is divided by zero.
        var now = spend.NowFillPercent / 100;
        var youth = spend.YouthFillPercent / 100;
        AbsoluteLayout.SetLayoutBounds(BudgetFill, new Rect(0, 0.5, now, 10));
        // A proportional X places the left edge at X * (1 - width), so the
        // youth bar starts where the Now fill ends.
        AbsoluteLayout.SetLayoutBounds(BudgetYouthFill, new Rect(youth >= 1 ? 0 : now / (1 - youth), 0.5, youth, 10));
        // The budget marker sits at BudgetMarkPercent of the width.
        AbsoluteLayout.SetLayoutBounds(BudgetMark, new Rect(spend.BudgetMarkPercent / 100, 0, 2, 14));
        // IsOver changes both fills at once, to colours looked up by key in the application
        // resources.
        BudgetFill.Color = (Color)Application.Current.Resources[spend.IsOver ? "Danger" : "Accent"];
        BudgetYouthFill.Color = (Color)Application.Current.Resources[spend.IsOver ? "DangerLight" : "Green"];
    }

    private void ShowPeakYears(IReadOnlyList<string> years)
    {
        // The header is only rebuilt when its years differ from the ones shown.
        if (PeakYearsHeader.Children.OfType<Label>().Select(l => l.Text).SequenceEqual(years)) return;
        // Children and columns are both cleared so that each year gets exactly one equal star
        // column.
        PeakYearsHeader.Children.Clear();
        PeakYearsHeader.ColumnDefinitions.Clear();
        for (var index = 0; index < years.Count; index++)
        {
            PeakYearsHeader.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            PeakYearsHeader.Add(new Label { Text = years[index], FontSize = 10.5, TextColor = ThemeColors.LabelBlue, HorizontalTextAlignment = TextAlignment.Center }, index, 0);
        }
    }

    private async void OnPeakTargetsChanged(object sender, CheckedChangedEventArgs e) =>
        await _viewModel.SetPeakChartIncludesTargetsAsync(e.Value);

    private void OnPeakNameTapped(object sender, TappedEventArgs e)
    {
        // Taps whose sender is not bound to a SquadPeakBar are ignored.
        if (sender is BindableObject { BindingContext: SquadPeakBar bar })
        {
            OpenPlayerInformation(bar.Player);
        }
    }

    private async void OnCopyMonitoredRequested(object? sender, SquadTargetDrop drop)
    {
        if (Shell.Current is null) return;
        // The player is looked up in both monitoring lists only to name him in the title; if he is
        // not found, the title says "him".
        var player = drop.Slot.NowMonitoring.Concat(drop.Slot.YouthMonitoring).FirstOrDefault(p => p.UniqueId == drop.UniqueId);
        var targets = _viewModel.CopyTargetsFor(drop.Slot, drop.UniqueId, drop.Tier);
        if (targets.Count == 0)
        {
            await Shell.Current.DisplayAlertAsync("Nowhere to copy him", "Every other position already monitors him.", "OK");
            return;
        }
        // Two targets can read the same; number the duplicates so the pick is unambiguous.
        var names = targets.Select(s => $"{s.Label} · {s.ProfileName}").ToList();
        // Indices are kept so that names[i] still matches targets[i]. For example, two "DC ·
        // Stopper" entries become "DC · Stopper (1)" and "DC · Stopper (2)", while unique names
        // stay as they are.
        foreach (var duplicates in names.Select((n, i) => (n, i)).GroupBy(x => x.n).Where(g => g.Count() > 1))
        {
            var ordinal = 1;
            foreach (var (_, index) in duplicates) names[index] = $"{names[index]} ({ordinal++})";
        }
        var title = $"Monitor {player?.Name ?? "him"} for which position too?";
        var picked = await Shell.Current.DisplayActionSheetAsync(title, "Cancel", null, names.ToArray());
        // If the picked text is not one of the names, such as null, pickedIndex is -1 and nothing
        // is copied.
        var pickedIndex = picked is null ? -1 : names.IndexOf(picked);
        if (pickedIndex >= 0) await _viewModel.CopyToSlotAsync(drop.Slot, drop.UniqueId, targets[pickedIndex], drop.Tier);
    }

    private async void OnCopyPhaseRequested(object? sender, ScoringPhase from)
    {
        if (Shell.Current is null) return;
        if (await Shell.Current.DisplayAlertAsync(SquadPlannerViewModel.CopyPhaseConfirmTitle(from),
                SquadPlannerViewModel.CopyPhaseConfirmMessage(from), "Copy", "Cancel"))
            await _viewModel.CopyPhaseAsync(from);
    }

    private async void OnQuicksetRequested(object? sender, SquadQuicksetRequest request)
    {
        var popup = new SquadQuicksetPopup(request.Phase, request.CurrentFormationKey);
        // The popup is shown without awaiting it; the user's choice comes from popup.Result.
        this.ShowPopupAsync(popup);
        var choice = await popup.Result;
        // A null choice or an empty one ends the handler before any confirmation.
        if (choice is null || choice.IsEmpty || Shell.Current is null) return;
        if (await Shell.Current.DisplayAlertAsync(SquadFormations.ConfirmTitle(choice), SquadFormations.ConfirmMessage(choice), "Apply", "Cancel"))
            await _viewModel.ApplyQuicksetAsync(choice);
    }

    private async void OnTacticImportRequested(object? sender, SquadTacticImportRequest request)
    {
        if (Shell.Current is null) return;
        var names = request.Tactics.Select(t => t.Name).ToArray();
        var picked = await Shell.Current.DisplayActionSheetAsync("Import which tactic?", "Cancel", null, names);
        // The tactic is matched by name, so if two tactics share a name the first one wins; any
        // answer that matches no name returns.
        var tactic = request.Tactics.FirstOrDefault(t => t.Name == picked);
        if (tactic is null) return;
        if (await Shell.Current.DisplayAlertAsync(SquadPlannerViewModel.ImportTacticConfirmTitle(tactic),
                "Every panel takes its player's position, role and place on the pitch from this tactic, in possession and out of possession. "
                + "The players you have picked into rows are kept, each on the panel nearest his old one, though the suggested Now starters are worked out again. "
                + "This cannot be undone.", "Import", "Cancel"))
            await _viewModel.ImportTacticAsync(tactic);
    }

    private async void OnRoleEditRequested(object? sender, SquadRoleEditRequest request)
    {
        // The popup starts from the slot's current position and role for this phase; the role id
        // is null when the slot has no role.
        var popup = new SquadSlotRolePopup(request.Title, request.Slot.PositionFor(request.Phase).PositionTypeName, request.Slot.RoleFor(request.Phase)?.RoleId, request.Phase);
        this.ShowPopupAsync(popup);
        var choice = await popup.Result;
        if (choice is not null)
            await _viewModel.SetPositionAndRoleAsync(request.Slot, request.Phase, choice.PositionTypeName, choice.RoleId);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The subscription exists only while the page is shown, and OnPassChanged runs at once to
        // pick up any changes made while it was hidden.
        _entitlements.Changed += OnPassChanged;
        _viewModel.OnPassChanged();
        // Figures are reloaded before the view model makes sure its data is loaded.
        _viewModel.Figures = await _nonCheat.FiguresAsync();
        await _viewModel.EnsureLoadedAsync();
    }

    protected override void OnDisappearing()
    {
        _entitlements.Changed -= OnPassChanged;
        base.OnDisappearing();
    }

    private void OnPassChanged() => MainThread.BeginInvokeOnMainThread(_viewModel.OnPassChanged);

    private async void OnAssignmentRequested(object? sender, SquadAssignmentRequest request)
    {
        // The picker gets an unlock callback only when the "projection" entitlement is missing;
        // otherwise it gets null.
        var popup = new SquadPlayerPickerPopup(
            request,
            _entitlements.Has("projection") ? null : () => _pass.EnsureAsync("projection"));
        this.ShowPopupAsync(popup);
        var result = await popup.Result;
        // The handler continues only for the Assign action with a non-null player; the picked
        // player is a transfer target when IsTransfer is set, and a direct assignment otherwise.
        if (result is not { Action: SquadPlayerPickerAction.Assign, Player: { } player }) return;
        if (request.IsTransfer) await _viewModel.MoveToTargetAsync(request.Entry, player.UniqueId);
        else await _viewModel.ApplyAssignmentAsync(request.Entry, player.UniqueId);
    }

    private async void OnClearSelectionsRequested(object? sender, EventArgs e)
    {
        if (Shell.Current is null) return;
        if (await Shell.Current.DisplayAlertAsync("Clear every player?", _viewModel.ClearSelectionsMessage, "Clear", "Cancel"))
            await _viewModel.ClearSelectionsAsync();
    }

    private async void OnAutoPickRequested(object? sender, EventArgs e)
    {
        // The popup starts from the view model's default minimums for CA and role fit.
        var (defaultCaMinimum, defaultFitMinimum) = _viewModel.AutoPickDefaults;
        var popup = new SquadAutoPickPopup(_viewModel.AutoPickMeasure, defaultCaMinimum, defaultFitMinimum, _viewModel.AutoPickLeague?.Summary);
        this.ShowPopupAsync(popup);
        var minimums = await popup.Result;
        // A null result means the popup was dismissed.
        if (minimums is not { } values || Shell.Current is null) return;
        if (await Shell.Current.DisplayAlertAsync("Auto pick the first team?", _viewModel.AutoPickMessage(values.Item1, values.Item2), "Auto pick", "Cancel"))
            await _viewModel.AutoPickAsync(values.Item1, values.Item2);
    }

    private async void OnCopyProfileRequested(object? sender, SquadSlot slot)
    {
        if (Shell.Current is null) return;
        var candidates = _viewModel.CopySourcesFor(slot);
        // If there is nothing to copy from, the handler returns without any prompt.
        if (candidates.Count == 0) return;
        var names = candidates.Select(ProfileChoice).ToArray();
        var picked = await Shell.Current.DisplayActionSheetAsync($"Copy into {slot.ProfileName} from", "Cancel", null, names);
        // An index of -1 covers Cancel or any text that is not a candidate.
        var index = Array.IndexOf(names, picked);
        if (index < 0) return;
        var tiers = await Shell.Current.DisplayActionSheetAsync($"Which of {candidates[index].ProfileName}'s searches? Effective CA filters move to this position; this profile keeps its role fit minimums.", "Cancel", null, "Now and youth", "Now", "Youth");
        // Only the three listed answers go on. The two flags mean Now and Youth: "Now and youth"
        // gives true, true; "Now" gives true, false; "Youth" gives false, true.
        if (tiers is not ("Now and youth" or "Now" or "Youth")) return;
        await _viewModel.CopyProfileAsync(slot, candidates[index], tiers != "Youth", tiers != "Now");
    }

    /// <summary>
    /// The label uses the in-possession position key, whatever the current phase.
    /// </summary>
    internal static string ProfileChoice(SquadSlot slot) =>
        $"{slot.PositionFor(ScoringPhase.InPossession).Key} · {slot.ProfileName}";

    // The tap lists the targets behind the budget bar; each opens that player's page.
    private void OnBudgetBarTapped(object sender, TappedEventArgs e)
    {
        var spend = _viewModel.TransferSpend;
        // Players are taken from every slot's target entries. DistinctBy stops ToDictionary from
        // throwing when the same player is a target for several slots.
        var players = _viewModel.Slots.SelectMany(s => s.TargetEntries).Select(entry => entry.Player)
            .OfType<SquadPlannerPlayer>().DistinctBy(p => p.UniqueId).ToDictionary(p => p.UniqueId);
        this.ShowPopupAsync(new SquadTargetsPopup(spend, line =>
        {
            if (players.TryGetValue(line.UniqueId, out var player)) OpenPlayerInformation(player);
        }));
    }

    /// <summary>
    /// The player id is passed as a string query parameter, and the navigation is not awaited.
    /// </summary>
    private static void OpenPlayerInformation(SquadPlannerPlayer player) =>
        Shell.Current.GoToAsync("PlayerInformation",
            new ShellNavigationQueryParameters { ["playerId"] = player.UniqueId.ToString() });

    private void OnSlotSummaryHover(SquadSlot slot, bool over, Rect panel)
    {
        if (!over)
        {
            // The card is hidden only if it still shows this slot, so leaving an old panel after
            // entering a new one keeps the new card visible.
            if ((SlotSummary.BindingContext as HubPitchSlot)?.Source == slot) SlotSummary.IsVisible = false;
            return;
        }
        SlotSummary.BindingContext = HubPitchSlots.For(slot, _viewModel.Phase, _viewModel.Figures, slot.CaBar, _viewModel.CanProject && _viewModel.HasProjection, _viewModel.SaveDate) with { Source = slot };
        var pageWidth = PitchView.Width;
        // The card is 290 wide and sits 10 from the panel, on the right for panels in the left
        // half and on the left otherwise. On a pitch 1000 wide, a panel with centre 300 and right
        // edge 350 gives x = 360; a panel with centre 700 and left edge 650 gives x = 350.
        var x = panel.Center.X < pageWidth / 2 ? panel.Right + 10 : panel.Left - 290 - 10;
        // Clamping keeps the 290 by 360 card inside the pitch. Math.Max(0, …) keeps the upper
        // bound from falling below 0, which Math.Clamp would reject on a pitch smaller than the
        // card.
        SlotSummary.TranslationX = Math.Clamp(x, 0, Math.Max(0, pageWidth - 290));
        SlotSummary.TranslationY = Math.Clamp(panel.Top, 0, Math.Max(0, PitchView.Height - 360));
        SlotSummary.IsVisible = true;
    }
}
